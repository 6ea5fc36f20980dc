/*
 * Plugin that subscribes to the gps:nmea event once MEF has satisfied its imports and forwards the
 * nmea text of each such event to the imported NMEA window. Disposing undoes the event
 * registration, so the window stops receiving sentences.
 */
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.IO;
using GisCore;
using NLog;
using Path = System.IO.Path;

namespace GpsPlugin.NMEA
{
	public class NMEAPlugin : SinglePlugin, IPartImportsSatisfiedNotification
	{
        

		/// <summary>
		/// Event name used both when registering and when matching incoming events in NotifyEvent.
		/// </summary>
		private const string GPS_NMEA = "gps:nmea";

        
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Import(typeof(IPluginEventManager))]
        private IPluginEventManager _eventManager = null;

        [Import(typeof(IControlManager))]
        private IControlManager _controlManager = null;

        [Import]
        private NMEAWindow window;

        protected override void Dispose(bool disposing)
        {
            // The handler is released only on explicit disposal, not from a finalizer path.
            if (disposing)
            {
                _eventManager.ReleaseEventHandler(this);
            }
        }

        public override void OnImportsSatisfied()
        {
            try
            {
                _eventManager.RegisterEvent(this, GPS_NMEA);
            }
            catch (Exception)
            {
                throw;
            }
        }

		public override void Initialized()
		{
		}

		public override string Title
		{
			get { return "NMEA message"; }
		}

		public string Description
		{
			get { return null; }
		}

		public Bitmap Icon
		{
			get { return null; }
		}

		public string Version
		{
			get { return null; }
		}

		public PluginDependence[] Dependencies
		{
			get { return null; }
		}

		public string Id
		{
			get { return GetType().Name; }
		}

        public override void NotifyEvent(IPluginInfo sender, PluginEvent e)
        {
            switch (e.Name)
            {
                case GPS_NMEA:
                    {
                        // An event without an nmea entry is ignored; the entry's value is passed
                        // on as its ToString text.
                        if (e.Data.ContainsKey("nmea"))
                        {                            
                            window.AddNMEA(e.Data["nmea"].ToString());                            
                        }
                        break;
                    }
                default:
                    // Any event name other than GPS_NMEA is treated as an error and thrown back to
                    // the sender.
                    throw new PluginEventException("Unhandled event");
            }
        }
    }
}
