/*
 * Holds the two bindable settings that LocationSensorsSource copies in its constructor: the
 * movement threshold it hands to the watcher, and the init timeout it uses, in seconds, when
 * starting the watcher. Setters notify through the Raise helper.
 */
using System.ComponentModel;
using System.Device.Location;
using System.Linq.Expressions;
using System.Timers;
using NLog;
using GisCore;
using GisCore.Properties;

namespace GpsPlugin
{
    public class LocationSensorSourceConfig : INotifyPropertyChanged
    {
        private int _locationMovementThreshold = 10;
        private int _locationSensorInitTimeout = 20;

        public int LocationMovementThreshold
        {
            get { return _locationMovementThreshold; }
            set
            {
                _locationMovementThreshold = value;
                PropertyChanged.Raise(() => LocationMovementThreshold);
            }
        }

        public int LocationSensorInitTimeout
        {
            get { return _locationSensorInitTimeout; }
            set
            {
                _locationSensorInitTimeout = value;
                PropertyChanged.Raise(() => LocationSensorInitTimeout);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with an explicit name string, for callers that do not use the
        /// lambda form; nothing happens when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
