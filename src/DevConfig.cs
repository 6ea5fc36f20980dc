/*
 * Holds one configured data source for the GPS plugin: a display name, a source configuration
 * object, and flags for whether the source is active and whether it feeds GNSS, AIS or autopilot
 * data. Every setter stores the new value and then calls the GisCore Raise helper for
 * PropertyChanged, so a grid bound to a list of these entries can refresh on each change. No
 * setter compares the new value with the old one first.
 */
using System.ComponentModel;
using GisCore;
using System.Xml.Serialization;
using GnssTool.NMEA.Sources;

namespace GpsPlugin
{
    public class DevConfig : INotifyPropertyChanged
    {
        private bool _isActive = false;

        private string _name = null;

        /// <summary>
        /// Typed as object so one entry can carry any source kind. The properties control tests it
        /// with is/as against SerialSourceConfig and LocationSensorSourceConfig, and
        /// SourceDataTemplateSelector picks the editor from its runtime type.
        /// </summary>
        private object _configuration = null;

        private bool _isGNSS = false;

        private bool _isAIS = false;

        private bool _isAutoPilot = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                _isActive = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => IsActive);
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => Name);
            }
        }

        public object Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                _configuration = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => Configuration);
            }
        }

        public bool IsGNSS
        {
            get
            {
                return _isGNSS;
            }
            set
            {
                _isGNSS = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => IsGNSS);
            }
        }

        public bool IsAIS
        {
            get
            {
                return _isAIS;
            }
            set
            {
                _isAIS = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => IsAIS);
            }
        }

        public bool IsAutoPilot
        {
            get
            {
                return _isAutoPilot;
            }
            set
            {
                _isAutoPilot = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => IsAutoPilot);
            }
        }
    }
}
