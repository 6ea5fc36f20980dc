/*
 * Code-behind of the device-settings control for the GPS plugin. It edits the Configs list of a
 * GpsPluginProperties instance through commands and grid event handlers, and it runs serial-port
 * detection. A detect click starts a BackgroundWorker whose DoDetectPorts asks for confirmation,
 * stops the plugin and runs SerialPortDetector. It then queues updates of the device list back
 * onto the UI thread and restarts the plugin. Progress and cancellation cross threads in
 * detector_Progress, and the last detection result is kept so later port changes in a row's combo
 * box can reuse it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GnssTool.NMEA.Sources;
using GpsPlugin;
using GisCore;
using GisCore.WPF;
using GisCore.PluginProperties;
using System.Windows.Input;
using System.Linq;

namespace GpsPlugin
{
    public partial class GpsPluginProperiesUI : UserControl, INotifyPropertyChanged
    {
        private BackgroundWorker _worker;

        /// <summary>
        /// Result of the last detection, empty until one finishes. Starting as an empty array lets
        /// ComboBox_SelectionChanged search it before any detection has run.
        /// </summary>
        private SerialPortConfig[] _detectedPorts = new SerialPortConfig[0];

        /// <summary>
        /// Port names exposed through Ports. They are filled once at construction and refreshed by
        /// UpdatePorts, which also notifies the binding.
        /// </summary>
        private string[] _allPorts = SerialPortDetector.GetPortNames();

        private ICommand _addDeviceCommand;

        private ICommand _removeDeviceCommand;

        private ICommand _removeAllDeviceCommand;

        private GpsPluginProperties _properties;

        private DevConfig _selectedDevice;

        private ICommand _cancelBusyIndicatorCmd;

        private bool _isDetecting = false;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public GpsPluginProperiesUI()
        {
            InitializeComponent();
        }

        public GpsPluginProperiesUI(GpsPluginProperties properties)
            : this()
        {
            // With null properties, Properties stays null and no Updated handler is attached.
            if (properties != null)
            {
                Properties = properties;

                //Nasledující řádek je potřeba kvůli nastavení hodnot z načteného xml souboru        
                properties.Updated += new EventHandler(properties_Updated);
            }

            this.DataContext = this;
        }

        /// <summary>
        /// Nasledující metody jsou potřeba kvůli nastavení hodnot z načteného xml souboru
        /// </summary>
        private void properties_Updated(object sender, EventArgs e)
        {
            // Ends any cell edit still open in the grid each time the properties object raises
            // Updated.
            dataGrid.CommitEdit();
        }

        /// <summary>
        /// Dependency property used to update the value of the BusyProgressValue property within the Busyindicator
        /// </summary>
        public static readonly DependencyProperty BusyProgressValueProperty =
            DependencyProperty.Register("BusyProgressValue", typeof(double), typeof(GpsPluginProperiesUI), new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// Set by GpsPluginProperties.OnImportsSatisfied. If it is null, detection runs without
        /// stopping or restarting the plugin.
        /// </summary>
        public GpsPlugin gpsPlugin { get; set; }

        /// <summary>
        /// Property used to get or set the values of the value of the BusyProgressValue dependency property
        /// </summary>
        public double BusyProgressValue
        {
            get { return (double)GetValue(BusyProgressValueProperty); }
            set { SetValue(BusyProgressValueProperty, value); }
        }

        /// <summary>
        /// Má se zobrazit busy indikátor nebo ne.
        /// </summary>
        public bool IsBusy
        {
            // Forwards to the busy indicator control rather than storing a value, so setting it
            // raises no PropertyChanged.
            get
            {
                return _busyIndicator.IsBusy;
            }

            set
            {
                _busyIndicator.IsBusy = value;
            }
        }

        public DevConfig SelectedDevice
        {
            get
            {
                return _selectedDevice;
            }

            set
            {
                _selectedDevice = value;
                PropertyChanged.Raise(() => SelectedDevice);
            }
        }

        public bool IsDetecting
        {
            get
            {
                return _isDetecting;
            }

            set
            {
                _isDetecting = value;
                PropertyChanged.Raise(() => IsDetecting);
            }
        }

        public GpsPluginProperties Properties
        {
            get
            {
                return _properties;
            }

            set
            {
                _properties = value;
                PropertyChanged.Raise(() => Properties);
            }
        }

        public GisCore.IMEFManager MEFManager
        {
            get;
            set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand CancelBusyIndicatorCmd
        {
            get
            {
                if (_cancelBusyIndicatorCmd == null)
                {
                    _cancelBusyIndicatorCmd = new RelayCommand(param =>
                        {
                            CancelDetection();
                        }
                    );
                }
                return _cancelBusyIndicatorCmd;
            }
        }

        public ICommand AddDeviceCommand
        {
            get
            {
                if (_addDeviceCommand == null)
                {
                    _addDeviceCommand = new RelayCommand(param => AddDevice());
                }
                return _addDeviceCommand;
            }
        }

        public ICommand RemoveDeviceCommand
        {
            get
            {
                if (_removeDeviceCommand == null)
                {
                    // The can-execute test rejects a null parameter, so through this command
                    // RemoveDevice always gets a non-null argument. The cast expects the parameter
                    // to be a DevConfig.
                    _removeDeviceCommand = new RelayCommand(
                        param => RemoveDevice((DevConfig)param),
                        param => param != null
                    );
                }
                return _removeDeviceCommand;
            }
        }

        public ICommand RemoveAllDeviceCommand
        {
            get
            {
                if (_removeAllDeviceCommand == null)
                {
                    // Enabled only while a properties object exists and its device list has at
                    // least one entry.
                    _removeAllDeviceCommand = new RelayCommand(
                        param => RemoveAllDevices(),
                        param => _properties != null && _properties.Configs != null && _properties.Configs.Count > 0
                    );
                }
                return _removeAllDeviceCommand;
            }
        }

        public string[] Ports
        {
            get
            {
                return _allPorts;
            }
        }


        /// <summary>
        /// Only serial configurations carry a baud rate. For any other configuration type the
        /// as-cast yields null and the method does nothing.
        /// </summary>
        private void SetAISBaudRate(DevConfig devConfig)
        {
            SerialPortConfig baudrateConfig = devConfig.Configuration as SerialPortConfig;
            if (baudrateConfig == null)
                return;
            baudrateConfig.BaudRate = _properties.AisBaudRate;
        }

        private void SetGPSBaudRate(DevConfig devConfig)
        {
            SerialPortConfig baudrateConfig = devConfig.Configuration as SerialPortConfig;
            if (baudrateConfig == null)
                return;
            baudrateConfig.BaudRate = _properties.GpsBaudRate;
        }

        private void RemoveAllDevices()
        {
            _properties.Configs.Clear();
        }

        private void RemoveDevice(DevConfig cfg)
        {
            // A direct call with null throws; RemoveDeviceCommand already filters null out through
            // its can-execute test.
            if (cfg == null) throw new ArgumentNullException("cfg");

            _properties.Configs.Remove(cfg);
        }

        /// <summary>
        /// Přidat zařízení.
        /// </summary>
        private void AddDevice()
        {
            string portName = string.Empty;

            // Refreshes the port list first, so the choice reflects the ports present now rather
            // than those seen at construction.
            UpdatePorts();

            if (_allPorts != null && _allPorts.Length > 0)
            {
                if (_properties.Configs == null || _properties.Configs.Count == 0) // Takto se nastaví default hodnota v ConfigurationDilalog, COM1
                {
                    portName = _allPorts[0];
                }
                else
                {
                    // Ports already taken by serial entries; the first system port not among them
                    // wins. With ports COM1, COM2 and COM3 and entries on COM1 and COM3, COM2 is
                    // chosen.
                    var usedPorts = _properties.Configs.Where(c => c.Configuration is SerialSourceConfig).Select(sc => (sc.Configuration as SerialSourceConfig).Port);
                    foreach (var p in _allPorts)
                    {
                        if (!usedPorts.Contains(p))
                        {
                            portName = p;
                            break;
                        }
                    }
                }
            }

            // If there are no ports, or every port is already used, portName stays empty and
            // nothing is added.
            if (string.IsNullOrEmpty(portName))
                return;

            // Add new item
            var newDevice = new DevConfig
            {
                Name = portName,
                Configuration = new SerialSourceConfig { Port = portName }
            };
            _properties.Configs.Add(newDevice);
            SelectedDevice = newDevice;
        }

        private void UpdatePorts()
        {
            this._allPorts = SerialPortDetector.GetPortNames();
            PropertyChanged.Raise(() => Ports);
        }

        /// <summary>
        /// Runs on the worker thread from detectBtn_Click, so each UI access goes through
        /// Dispatcher.Invoke. Invoke blocks until the dialog closes, so ok holds the answer before
        /// it is tested.
        /// </summary>
        private void DoDetectPorts()
        {
            bool ok = false;
            this.Dispatcher.Invoke(() =>
            {
                ok = MessageBox.Show("Aplikace odpojí sériový port přístroje. Chcete pokračovat?",
                    "Varování", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            });
            // Declining the dialog returns without stopping the plugin or touching the device
            // list.
            if (ok)
            {
                // The plugin is stopped before probing, as the confirmation dialog warns, and
                // restarted in the finally block.
                if (gpsPlugin != null)
                    gpsPlugin.Stop();
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        IsDetecting = true;
                    });
                    _detectedPorts = new SerialPortConfig[0];
                    var detector = new SerialPortDetector();

                    detector.Progress += new EventHandler<SerialPortDetectorProgressEventArgs>(detector_Progress);
                    // Detect returns only when probing ends. It reports through detector_Progress,
                    // which is also where a cancel request reaches it.
                    _detectedPorts = detector.Detect();

                    // A location-services entry is considered only when the location sensors
                    // source reports itself available. Both updates below are queued with
                    // BeginInvoke, so they run later on the UI thread, in this order.
                    if (LocationSensorsSource.CheckAvailable(60))
                        UpdateLocationSensorsConfingurations();
                    UpdateSerialPortConfingurations(_detectedPorts);
                }
                finally
                {
                    // The finally block clears IsDetecting and restarts the plugin even when
                    // detection throws. The exception then reaches RunWorkerCompleted as ea.Error.
                    this.Dispatcher.Invoke(() =>
                    {
                        IsDetecting = false;
                    });

                    if (gpsPlugin != null)
                        gpsPlugin.Start();
                }
            }
        }

        private void UpdateSerialPortConfingurations(IEnumerable<SerialPortConfig> detectedPorts)
        {
            // Changes to Configs are queued onto the UI thread with BeginInvoke, and the worker
            // does not wait for them.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                //-------------------- 1. Odstraň nepřítomné porty --------------------------------//
                var config = _properties;

                var availablePorts = SerialPortDetector.GetPortNames();
                // Snapshot kept so existing entries, with their names, flags and settings, can be
                // reused in step 2. ToArray fixes it; a lazy query would see an empty set once the
                // entries are removed below.
                var existingSerialPortConfigs = config.Configs.Where(c => c.Configuration is SerialSourceConfig).ToArray();

                // Every serial entry is removed, including ones whose port is still present.
                // Non-serial entries stay where they are, and the serial entries are re-added
                // after them.
                config.Configs.Where(c => c.Configuration is SerialSourceConfig).ToArray().
                    ForEach(dc => config.Configs.Remove(dc));
                
                //------------ 2. update těch co již existují a chybějící doplň ---------------------//
                availablePorts.Select(pn =>
                                {
                                    // Builds one entry per port present now: an existing entry on
                                    // that port is reused unchanged, otherwise a new inactive
                                    // entry named after the port is made. Example: entries on COM1
                                    // and COM4, with ports COM1 and COM2 present, give COM1
                                    // (reused) and COM2 (new), while COM4 is dropped.
                                    var existing = existingSerialPortConfigs.FirstOrDefault(espc => (espc.Configuration as SerialSourceConfig).Port == pn);
                                    if (existing == null)
                                    {
                                        return new DevConfig()
                                        {
                                            Name = pn,
                                            Configuration = new SerialSourceConfig { Port = pn }
                                        };
                                    }
                                    else
                                    {
                                        return existing;
                                    }
                                }).ForEach(item => config.Configs.Add(item));

                //-------------------- 3. Zaškrtni detekované položky ------------------------------//
                if (detectedPorts != null)
                {
                    config.Configs.Where(c => c.Configuration is SerialSourceConfig).
                        ForEach(c =>
                        {
                            // A serial entry whose port was found by detection takes the detected
                            // settings and is switched active. Entries that were not detected keep
                            // their IsActive value.
                            var detected = detectedPorts.FirstOrDefault(dc => dc.Port == (c.Configuration as SerialSourceConfig).Port);
                            if (detected != null)
                            {
                                (c.Configuration as SerialSourceConfig).Update(detected);
                                c.IsActive = true;
                            }                            
                        });
                }

                UpdatePorts();
            }));
        }

        /// <summary>
        /// Adds a location services configuration if none exists yet.
        /// </summary>
        private void UpdateLocationSensorsConfingurations()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var config = _properties;

                // At most one location-services entry is added. An existing one is left as it is,
                // so repeated detections do not add duplicates.
                var existingLSConfig = config.Configs.Where(c => c.Configuration is LocationSensorSourceConfig).FirstOrDefault();
                if (existingLSConfig == null)
                {
                    DevConfig newGpsConfig = new DevConfig()
                    {
                        Name = "Location services",
                        IsActive = true,
                        IsGNSS = true,
                        IsAIS = false,
                        IsAutoPilot = false,
                        Configuration = new LocationSensorSourceConfig()
                    };
                    config.Configs.Add(newGpsConfig);
                }
            }));
        }

        void detector_Progress(object sender, SerialPortDetectorProgressEventArgs e)
        {
            // Raised on the worker thread. Invoke runs synchronously on the UI thread, so the
            // worker's cancel flag is copied into the event args before the detector continues.
            this.Dispatcher.Invoke(() =>
            {
                BusyProgressValue = e.Progress;
                e.CancellationPending = _worker.CancellationPending;
            });
        }

        private void gpsPropWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void detectBtn_Click(object sender, RoutedEventArgs e)
        {
            // A fresh worker is made for each click. CancelAsync only sets its CancellationPending
            // flag, which detector_Progress passes on to the detector.
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += (o, ea) => 
                DoDetectPorts();
            // Hides the busy indicator whether detection succeeded, was declined in the dialog, or
            // threw; an error is shown to the user.
            _worker.RunWorkerCompleted += (o, ea) =>
            {
                IsBusy = false;
                if (ea.Error != null)
                    MessageBox.Show(ea.Error.Message, "Chyba detekce", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            IsBusy = true;
            BusyProgressValue = 0;
            _worker.RunWorkerAsync();
        }

        private void CancelDetection()
        {
            if(MessageBox.Show("Přerušit detekci?", "Varování", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                _worker.CancelAsync();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo != null)
            {
                // Only rows whose combo box sits on a SerialSourceConfig are handled. If the
                // chosen port appears in the last detection result, its detected settings are
                // copied into the row's configuration; before any detection nothing is copied.
                if (combo.DataContext is SerialSourceConfig)
                {
                        var cfg = _detectedPorts.FirstOrDefault(c => c.Port.Equals(combo.SelectedValue));
                        if (cfg != null)
                            ((SerialSourceConfig)combo.DataContext).Update(cfg);
                }
            }
        }

        private void dataGrid_CurrentCellChanged(object sender, EventArgs e)
        {

        }

        private void dataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {

        }

        private void SetBusyProgressValue(double value)
        {
            this.Dispatcher.Invoke(() =>
            {
                SetValue(BusyProgressValueProperty, value);
            });
        }

        private void isGpsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as Telerik.Windows.Controls.RadToggleButton;
            var devConfig = checkBox.DataContext as DevConfig;
            devConfig.IsGNSS = checkBox.IsChecked.Value;
            // Checking GNSS applies GpsBaudRate to a serial row; unchecking leaves the baud rate
            // as it is.
            if (checkBox.IsChecked.Value)
            {
                SetGPSBaudRate(devConfig);
            }
        }

        private void isActiveCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as Telerik.Windows.Controls.RadToggleButton;
            var devConfig = checkBox.DataContext as DevConfig;
            devConfig.IsActive = checkBox.IsChecked.Value;
        }

        private void isAISCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as Telerik.Windows.Controls.RadToggleButton;
            var devConfig = checkBox.DataContext as DevConfig;
            devConfig.IsAIS = checkBox.IsChecked.Value;
            // Checking AIS applies AisBaudRate, and unchecking falls back to GpsBaudRate. With
            // AisBaudRate 38400 and GpsBaudRate set to 4800, toggling on gives 38400 and toggling
            // off gives 4800.
            if (checkBox.IsChecked.Value)
            {
                SetAISBaudRate(devConfig);
            }
            else
            {
                SetGPSBaudRate(devConfig);
            }
        }
    }
}
