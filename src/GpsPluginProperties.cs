/*
 * Defines the GPS plugin's settings object and the template selector used to edit a device's
 * source configuration. SourceDataTemplateSelector returns the template that matches the runtime
 * type of the configuration it is given. GpsPluginProperties is exported through MEF. Its
 * constructor builds the settings control, passing itself so the control edits its Configs list,
 * and OnImportsSatisfied later hands the imported GpsPlugin to that control so port detection can
 * stop and restart it. GpsCalibration holds the antenna offsets, shown through DisplayName and
 * Description attributes.
 */
using GisCore.PluginProperties;
using GisCore;
using System.Windows.Controls;
using System.ComponentModel;
using System.ComponentModel.Composition;
using NLog;
using System.Collections.ObjectModel;
using GnssTool.NMEA.Sources;
using System.Windows;

namespace GpsPlugin
{
    public class SourceDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SerialSourceConfigTemplate { get; set; }

        public DataTemplate FileSourceConfigTemplate { get; set; }

        public DataTemplate BlackBoxSourceConfigTemplate { get; set; }

        public DataTemplate NoneConfigTemplate { get; set; }

        public DataTemplate LocationSensorConfigTemplate { get; set; }

        /// <summary>
        /// Types are tested in a fixed order, and a null item or any other type falls through to
        /// NoneConfigTemplate. A template property left unset yields null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item != null)
            {
                if (item is SerialSourceConfig)
                {
                    return SerialSourceConfigTemplate;
                }
                if (item is FileSourceConfig)
                {
                    return FileSourceConfigTemplate;
                }
                if (item is BlackBoxSourceConfig)
                {
                    return BlackBoxSourceConfigTemplate;
                }
                if (item is LocationSensorSourceConfig)
                {
                    return LocationSensorConfigTemplate;
                }
            }
            return NoneConfigTemplate;
        }
    }

    [Export]
    public class GpsPluginProperties : APluginProperties<GpsPluginProperties>, INotifyPropertyChanged, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// The GpsPlugin made in the constructor is replaced when MEF satisfies this import, which
        /// happens before OnImportsSatisfied runs.
        /// </summary>
        [Import]
        private GpsPlugin _gpsPlugin;

        /// <summary>
        /// Imports the GpsPlugin contract, held as IPluginInfo; GetPluginInfo returns null until
        /// composition has set it.
        /// </summary>
        [Import(typeof(GpsPlugin))]
        private IPluginInfo _pluginInfo = null;

        private GpsPluginProperiesUI _control;

        /// <summary>
        /// Lower bounds enforced by the Timeout and BlackBoxTimeLoop setters.
        /// </summary>
        public const int MIN_TIMEOUT = 2;

        public const int MIN_BLACK_BOX_TIME_LOOP = 600;

        private ObservableCollection<DevConfig> _configs = new ObservableCollection<DevConfig>();

        private int _timeout;

        private int _blackBoxTimeLoop;

        private bool _isChecksumEnabled;

        private bool _isAntenaCalibrationEnabled;

        private int _sentenceTimerInterval;

        private int _gpsBaudRate;

        private int _aisBaudRate;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SerialSourceConfig _serial;

        public FileSourceConfig _file;

        public BlackBoxSourceConfig _blackBox;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The control is created first, with this instance, so it can subscribe to Updated. The
        /// defaults below then go through the setters, including their clamping.
        /// </summary>
        public GpsPluginProperties()
        {
            _control = new GpsPluginProperiesUI(this);
            _gpsPlugin = new GpsPlugin();

            Timeout = MIN_TIMEOUT;
            BlackBoxTimeLoop = MIN_BLACK_BOX_TIME_LOOP;
            IsChecksumEnabled = false;
            IsAntenaCalibrationEnabled = false;
            SentenceTimerInterval = 2 * 1000;
            Calibration = new GpsCalibration();
            GpsBaudRate = 38400;
            AisBaudRate = 38400;
            PositionSmoothing = 20;
        }

        public void OnImportsSatisfied()
        {
            // Runs after MEF has filled the imports, so the control gets the composed plugin
            // rather than the one made in the constructor.
            _control.gpsPlugin = _gpsPlugin;
        }

        public override IPluginInfo GetPluginInfo()
        {
            return _pluginInfo;
        }

        public override UserControl GetControl()
        {
            return _control;
        }

        public ObservableCollection<DevConfig> Configs
        {
            get
            {
                return _configs;
            }
            // Replacing the whole collection raises Configs. The control's commands reach the list
            // through Properties.Configs on each call, so they follow the new instance.
            set
            {
                _configs = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => Configs);
            }
        }

        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                // Values below the minimum are raised to it rather than rejected: 1 is stored as
                // 2, while 5 stays 5.
                if (value < MIN_TIMEOUT)
                {
                    _timeout = MIN_TIMEOUT;
                }
                else
                {
                    _timeout = value;
                }

                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => Timeout);
            }
        }

        public int BlackBoxTimeLoop
        {
            get
            {
                return _blackBoxTimeLoop;
            }
            set
            {
                // Same clamping as Timeout: 100 is stored as 600, while 900 stays 900.
                if (value < MIN_BLACK_BOX_TIME_LOOP)
                {
                    _blackBoxTimeLoop = MIN_BLACK_BOX_TIME_LOOP;
                }
                else
                {
                    _blackBoxTimeLoop = value;
                }

                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => BlackBoxTimeLoop);
            }
        }

        public int SentenceTimerInterval
        {
            get
            {
                return _sentenceTimerInterval;
            }
            set
            {
                // No lower bound is applied; the constructor sets 2000.
                _sentenceTimerInterval = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => SentenceTimerInterval);
            }
        }

        public int GpsBaudRate
        {
            get
            {
                return _gpsBaudRate;
            }
            set
            {
                // Read by the settings control when a serial row is marked GNSS, or when its AIS
                // toggle is cleared.
                _gpsBaudRate = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => GpsBaudRate);
            }
        }

        public int AisBaudRate
        {
            get
            {
                return _aisBaudRate;
            }
            set
            {
                // Applied to a serial row's baud rate when its AIS toggle is checked.
                _aisBaudRate = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => AisBaudRate);
            }
        }

        /// <summary>
        /// Plain auto-property: replacing Calibration raises no PropertyChanged, though
        /// GpsCalibration itself notifies on each coordinate change.
        /// </summary>
        [DisplayName("Kalibrace pozice natény GPS přijímače")]
        [Description("Kalibruje pozici antény GPS přijímače vzhledem k levému boku a zádi lodě.")]
        public GpsCalibration Calibration { get; set; }

        /// <summary>
        /// Plain auto-property with no notification; the constructor sets 20.
        /// </summary>
        [DisplayName("Position smoothing")]
        public int PositionSmoothing { get; set; }

        public bool IsChecksumEnabled
        {
            get
            {
                return _isChecksumEnabled;
            }
            set
            {
                _isChecksumEnabled = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => IsChecksumEnabled);
            }
        }

        public bool IsAntenaCalibrationEnabled
        {
            get
            {
                return _isAntenaCalibrationEnabled;
            }
            set
            {
                 _isAntenaCalibrationEnabled = value;
                 GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => IsAntenaCalibrationEnabled);
            }
        }

        /// <summary>
        /// Hidden from property grids that honor BrowsableAttribute.
        /// </summary>
        [Browsable(false)]
        public string BlackBoxFileName { get; set; }

        [Browsable(false)]
        public string NmeaFileName { get; set; }
    }

    public class GpsCalibration: INotifyPropertyChanged
    {
        private double _x;

        private double _y;

        private double _z;

        /// <summary>
        /// Defaults go through the setters: X and Y are 0 and Z is 3.7. The descriptions give X and
        /// Y as distances in metres from the port side and stern, and Z as the antenna height above
        /// the water.
        /// </summary>
        public GpsCalibration()
        {
            X = 0;
            Y = 0;
            Z = 3.7;
        }

        [DisplayName("X")]
        [Description("Vzdálenost antény od levoboku (kladné číslo v metrech).")]
        public double X
        {
            get
            {
                return _x;
            }
            set
            {
                _x = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => X);
            }
        }

        [DisplayName("Y")]
        [Description("Vzdálenost antény od zádi (kladné číslo v metrech).")]
        public double Y
        {
            get
            {
                return _y;
            }
            set
            {
                _y = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => Y);
            }
        }

        [DisplayName("Z")]
        [Description("Výška antény nad hladinou vodního toku.")]
        public double Z
        {
            get
            {
                return _z;
            }

            set
            {
                _z = value;
                GisCore.PropertyChangedExtensions.Raise(PropertyChanged, () => Z);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
