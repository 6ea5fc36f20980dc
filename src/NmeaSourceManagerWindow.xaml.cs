/*
 * Provides the plugin window that lets the user feed NMEA data from a text file and a black-box
 * replay into a shared caster. A private PropertyContainer serves as DataContext and holds the
 * caster and the two source handlers. SetCaster fills it and must run before the buttons, toggles
 * or browse actions are used, since their handlers read the container without checking the caster.
 * When the imported GpsPluginProperties report an update, they are pushed into both handlers.
 * Start, stop and pause act on the checked sources and then on every source registered with the
 * caster.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms;
using System.IO;

using Telerik.Windows.Controls;
using NLog;
using GisCore;
using GisCore.PluginInterfaces;
using GisCore.Properties;
using GisCore.WindowComponents;

using GnssTool.NMEA;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Linq;

namespace GpsPlugin
{
    [Export(typeof(IPluginWindow))] 
    [Export]
    public partial class NmeaSourceManagerWindow : System.Windows.Controls.UserControl, IPluginWindow, IPartImportsSatisfiedNotification
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Import]
        private GpsPluginProperties _properties;
        [Import(typeof(IMapPlugin))]
        private IMapPlugin _agrMapWindow;

        private PropertyContainer _container;

        public NmeaSourceManagerWindow()
        {
            Logger.Debug("started");
                        
            InitializeComponent();
            Title = "NMEA Source Manager";
            _container = new PropertyContainer();

            // The container, not the control, is the binding root, so replacing its properties in
            // SetCaster raises change notifications that bindings on this DataContext can follow.
            this.DataContext = _container;

            Logger.Debug("ended");
        }

        public string Description
        {
            get { return "NMEA sources - COM ports, text files..."; }
        }

        public string Id
        {
            get { return this.GetType().Name; }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            private set
            {
                SetValue(TitleProperty, value);
                // Writes the dependency property and also raises PropertyChanged, so both WPF
                // bindings and IPluginWindow consumers listening to the event see the new title.
                this.PropertyChanged.Raise(() => Title);
            }
        }

        /// <summary>
        /// Inherits lets descendants in the visual tree read the value through property
        /// inheritance.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof (string), typeof (NmeaSourceManagerWindow),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public BitmapSource Icon
        {
            get { return (BitmapSource)GetValue(IconProperty); }
            private set
            {
                SetValue(IconProperty, value);
                this.PropertyChanged.Raise(() => Icon);
            }
        }

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof (BitmapSource), typeof (NmeaSourceManagerWindow),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public event PropertyChangedEventHandler PropertyChanged;

        public bool CanUserClose
        {
            get; 
            set;
        }
        
        public bool CanFloat
        {
            get;
            set;
        }

        private bool isWindowVisible = false;

        public bool IsWindowVisible
        {
            get { return isWindowVisible; }
            set 
            {
                isWindowVisible = value;
                this.PropertyChanged.Raise(() => IsWindowVisible);
            }
        }

        public bool IsMap
        {
            get { return false; }
        }

        public int Index
        {
            get { return 3; }
        }

        #region Properties container
        /// <summary>
        /// Each setter goes through the Raise helper, so bindings refresh when SetCaster swaps in
        /// the caster or a handler. All three fields stay null until SetCaster runs.
        /// </summary>
        private class PropertyContainer : INotifyPropertyChanged
        {
            public FileSourceHandlerNPC NmeaFileSource
            {
                get { return _fileSource; }
                set
                {
                    _fileSource = value;
                    PropertyChanged.Raise(() => NmeaFileSource);
                }
            }

            public NmeaCasterNPC Caster
            {
                get { return _caster; }
                set 
                { 
                    _caster = value;
                    PropertyChanged.Raise(() => Caster);
                }
            }

            public BlackBoxSourceHandlerNPC BBSource
            {
                get { return _bbSource; }
                set
                {
                    _bbSource = value;
                    PropertyChanged.Raise(() => BBSource);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private NmeaCasterNPC _caster = null;
            private BlackBoxSourceHandlerNPC _bbSource = null;
            private FileSourceHandlerNPC _fileSource = null;
        }
        #endregion


        public void OnImportsSatisfied()
        {
            try
            {
                // Subscribes here because MEF sets the imported field after construction, so it is
                // not yet available in the constructor.
                _properties.Updated += _properties_Updated;
            }
            catch (Exception ex)
            {
                Logger.ErrorException(null, ex);
                throw;
            }

        }

        void _properties_Updated(object sender, EventArgs e)
        {
            Logger.Debug("started");
            try
            {
                // Each handler is updated only if SetCaster has already created it; an update
                // arriving before SetCaster is skipped for that handler.
                if (_container.BBSource != null)
                {
                    _container.BBSource.Properties = _properties;
                }
                if (_container.NmeaFileSource != null)
                {
                    _container.NmeaFileSource.Properties = _properties;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException(null, ex);
                throw;
            }
            Logger.Debug("ended");
        }

        internal void SetCaster(NmeaCasterNPC caster)
        {
            Logger.Debug("started");
            try
            {
                // The caster is stored first, because the black-box handler below is built from it
                // and the button handlers read it through the container.
                _container.Caster = caster;  


                // A fresh file handler with Count 5 and Period 1000 and a fresh replay handler
                // replace any earlier ones, so calling SetCaster again discards the previous
                // handlers and their settings.
                _container.NmeaFileSource = new FileSourceHandlerNPC() { Count = 5, Period = 1000 };
                _container.BBSource = new BlackBoxSourceHandlerNPC(caster);
            }
            catch (Exception ex)
            {
                Logger.ErrorException(null, ex);
                throw;
            }

            Logger.Debug("ended");

        }

        #region Action buttons
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("started");
            bool sourceStarted = false;

            // Start nmea file source if nmeaFileCheckBox checked
            if (nmeaFileCheckBox.IsChecked.HasValue && nmeaFileCheckBox.IsChecked.Value)
            {
                // Registered with the caster before starting, so the parallel Start below also
                // reaches it as one of the caster's sources.
                _container.Caster.AddSource(_container.NmeaFileSource);
                if (_container.NmeaFileSource != null) _container.NmeaFileSource.Start();
                sourceStarted = true;
            }

           
            if (replayCheckBox.IsChecked.HasValue && replayCheckBox.IsChecked.Value)
            {
                // The replay handler is started directly; only the file handler is added to the
                // caster in this method.
                _container.BBSource.Start();
                sourceStarted = true;
            }

            if (sourceStarted)
            {
                // PLINQ ForAll calls Start on thread-pool threads in no fixed order, so each
                // source's Start must tolerate running concurrently with the others and off the UI
                // thread.
                _container.Caster.Sources.AsParallel().ForAll(source => { source.Start(); });
            }

            Logger.Debug("ended");
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("started");
            bool sourceStoped = false;
            if (nmeaFileCheckBox.IsChecked.HasValue && nmeaFileCheckBox.IsChecked.Value)
            {
                // Stopped and then removed, so the parallel Stop below covers only the sources
                // still registered with the caster.
                if (_container.NmeaFileSource != null) _container.NmeaFileSource.Stop();
                _container.Caster.RemoveSource(_container.NmeaFileSource);
                sourceStoped = true;
            }
            if (replayCheckBox.IsChecked.HasValue && replayCheckBox.IsChecked.Value)
            {
                _container.BBSource.Stop();
                sourceStoped = true;

            }

            if (sourceStoped)
            {
                _container.Caster.Sources.AsParallel().ForAll(source => { source.Stop(); });
            }
            Logger.Debug("ended");
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Pause is applied to every caster source, and to the replay when its toggle is checked.
            if (replayCheckBox.IsChecked.HasValue && replayCheckBox.IsChecked.Value)
            {
                _container.BBSource.Pause();
            }
            _container.Caster.Sources.AsParallel().ForAll(source => { source.Pause(); });

        }
        #endregion

        #region File source check boxes handling
        private void nmeaCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            Logger.Debug("started");
            // The sender type is checked and IsChecked re-read; a null IsChecked, the third state,
            // does nothing.
            if (sender is RadToggleButton)
            {
                RadToggleButton rtb = (RadToggleButton)sender;
                if (rtb.IsChecked.HasValue && rtb.IsChecked.Value)
                {
                    // Checking the toggle adds, enables and starts the file handler immediately,
                    // without pressing Start.
                    _container.Caster.AddSource(_container.NmeaFileSource);
                    _container.NmeaFileSource.IsEnabled = true;
                    _container.NmeaFileSource.Start();
                }
            }
            Logger.Debug("ended");
        }
        private void nmeaCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadToggleButton)
            {
                RadToggleButton rtb = (RadToggleButton)sender;
                if (rtb.IsChecked.HasValue && !rtb.IsChecked.Value)
                {
                    // Stop comes before removal, mirroring StopButton_Click.
                    _container.NmeaFileSource.Stop();
                    _container.Caster.RemoveSource(_container.NmeaFileSource);
                }
            }
        }

        private void replayCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadToggleButton)
            {
                RadToggleButton rtb = (RadToggleButton)sender;
                if (rtb.IsChecked.HasValue && rtb.IsChecked.Value)
                {
                    // Unlike the file handler, the replay handler is neither added to nor removed
                    // from the caster by these toggles.
                    _container.BBSource.IsEnabled = true;
                    _container.BBSource.Start();
                }
            }
        }
        private void replayCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadToggleButton)
            {
                RadToggleButton rtb = (RadToggleButton)sender;
                if (rtb.IsChecked.HasValue && !rtb.IsChecked.Value)
                {
                    _container.BBSource.Stop();
                }
            }
        }


        private void ReplayBtnFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            var nameFile = _container.BBSource.FileName;
            using (var ofd = new OpenFileDialog())
            {
                // The current file is preselected only when it exists on disk, so a missing or
                // stale name opens the dialog at its default location.
                if (File.Exists(nameFile))
                {
                    ofd.InitialDirectory = Path.GetDirectoryName(nameFile);
                    ofd.FileName = Path.GetFileName(nameFile);
                }
                ofd.CheckPathExists = true;
                ofd.Multiselect = false;
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes. The new name is stored only on OK, so Cancel keeps the old one.
                ofd.RestoreDirectory = true;
                ofd.Filter = "Black box file (*.*)|*.*";

                var dlgResult = ofd.ShowDialog();
                if (dlgResult == DialogResult.OK)
                {
                    _container.BBSource.FileName = ofd.FileName;
                }
            }
        }

        private void NmeaBtnFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the replay browse, with the NMEA text filters listed first so .nmea
            // files show by default.
            var nameFile = _container.NmeaFileSource.FileName;
            using (var ofd = new OpenFileDialog())
            {
                if (File.Exists(nameFile))
                {
                    ofd.InitialDirectory = Path.GetDirectoryName(nameFile);
                    ofd.FileName = Path.GetFileName(nameFile);
                }
                ofd.CheckPathExists = true;
                ofd.Multiselect = false;
                ofd.RestoreDirectory = true;
                ofd.Filter = "NMEA text file (*.nmea)|*.nmea|NMEA text file (*.txt)|*.txt|All files (*.*)|*.*";

                var dlgResult = ofd.ShowDialog();
                if (dlgResult == DialogResult.OK)
                {
                    _container.NmeaFileSource.FileName = ofd.FileName;
                }
            }
        }

        #endregion
    }
}
