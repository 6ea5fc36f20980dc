/*
 * Plugin shell for the NMEA source manager. MEF imports the GpsPlugin and the exported
 * NmeaSourceManagerWindow, and once both are satisfied it hands the GpsPlugin's caster to the
 * window, which the window's buttons need before they can work.
 */
using System.Windows;
using System.ComponentModel.Composition;
using GisCore;
using GisCore.Properties;
using GisCore.SettingsManager;
using NLog;
using System;

namespace GpsPlugin
{
    class NmeaSourceManagerPlugin : SinglePlugin, IPartImportsSatisfiedNotification
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private NmeaSourceManagerWindow window;

        [Import]
        private GpsPlugin _gpsPlugin;

        [Import]
        private NmeaSourceManagerWindow _window;

        protected override void Dispose(bool disposing)
        {
        }

        public override void NotifyEvent(IPluginInfo sender, PluginEvent e)
        {

        }

        public override void OnImportsSatisfied()
        {
            try
            {
                // Failures are logged and rethrown, so composition of this part fails instead of
                // leaving the window without a caster.
                _window.SetCaster(_gpsPlugin.Caster);
            }
            catch (Exception ex)
            {
                logger.ErrorException(null, ex);
                throw;
            }
        }

        public override string Title
        {
            get { return "NMEA Source Manager"; }
        }

        public override void Initialized()
        {
        }


        public string Id
        {
            get { return GetType().FullName; }
        }
    }
}
