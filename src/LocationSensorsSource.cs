/*
 * Wraps a GeoCoordinateWatcher, forwarding its status and position events and stopping it when
 * permission is missing or the sensor is disabled. Start tears down any earlier watcher through
 * Stop before building a new one. Stop is the one place that disposes the watcher, clears
 * IsStarted and raises Stoped. Dispose stops a running watcher but suppresses Stoped. The static
 * CheckAvailable probes a separate throwaway watcher and leaves instance state alone.
 */
using System;
using System.Device.Location;

using NLog;
using GisCore;

namespace GpsPlugin
{
    public class LocationSensorsSource : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The limit is in meters, as the watcher reports HorizontalAccuracy: a fix with accuracy
        /// 250 passes, while one with 300 or more does not.
        /// </summary>
        private const double HORIZONTAL_ACCURANCY_LIMIT = 300.0;
        private const int DEFAULT_START_TIMEOUT = 60;

        private GeoCoordinateWatcher _watcher;

        private bool _isStarted = false;
        public bool IsStarted
        {
            get { return _isStarted; }
            private set { _isStarted = value; }
        }

        public bool IsFix
        {
            // This is false after Stop even though _watcher still references the disposed watcher,
            // because IsStarted is checked first and short-circuits.
            get { return IsStarted && _watcher != null && _watcher.Status == GeoPositionStatus.Ready && PositionAccurancyInLimit(); }
        }

        private bool PositionAccurancyInLimit()
        {
            if (_watcher == null) return false;
            var geo = _watcher.Position;
            // NaN means the accuracy is unknown; it is treated as within the limit rather than
            // rejecting the fix.
            return geo != null && geo.Location != null && (double.IsNaN(geo.Location.HorizontalAccuracy) || geo.Location.HorizontalAccuracy < HORIZONTAL_ACCURANCY_LIMIT);
        }

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
        public event EventHandler Stoped;

        /// <summary>
        /// Handed to the watcher in Start.
        /// </summary>
        public double MovementThreshold = 0.0;
        /// <summary>
        /// The timeout is in seconds; it is passed to TryStart through TimeSpan.FromSeconds.
        /// </summary>
        public int StartTimeout = DEFAULT_START_TIMEOUT;

        public LocationSensorsSource() { }

        /// <summary>
        /// Set once Dispose begins, so the Stop performed during disposal does not raise Stoped to
        /// subscribers.
        /// </summary>
        private bool _disposing = false;

        /// <summary>
        /// The init timeout and the movement threshold are taken from the configuration.
        /// </summary>
        public LocationSensorsSource(LocationSensorSourceConfig configuration) 
        {
            StartTimeout = configuration.LocationSensorInitTimeout;
            // The int setting widens to double; the watcher treats it as the distance in meters a
            // position must move before PositionChanged fires.
            MovementThreshold = configuration.LocationMovementThreshold;
        }

        /// <summary>
        /// Each call creates a new watcher; a started one is stopped and disposed first.
        /// </summary>
        public void Start()
        {
            Stop();
            _watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
            _watcher.MovementThreshold = MovementThreshold;
            _watcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(_watcher_PositionChanged);
            _watcher.StatusChanged += new EventHandler<GeoPositionStatusChangedEventArgs>(_watcher_StatusChanged);

            // Blocks for up to StartTimeout seconds. Passing false lets the system show a
            // permission prompt, and success is judged from Permission below rather than from the
            // return value.
            _watcher.TryStart(false, TimeSpan.FromSeconds(StartTimeout));

            // Set before the check, so that Stop closes the watcher and raises Stoped when
            // permission was refused.
            IsStarted = true;
            if (_watcher.Permission != GeoPositionPermission.Granted)
            {
                logger.Debug("Watcher initialization. Permitions to access loacation not granted or locational sensor not available.");
                Stop();
            }

            logger.Debug("Geo coordinate watcher started");
        }

        public void Stop()
        {
            // Does nothing unless the source is started and a watcher exists, so calling Stop
            // twice, or before Start, raises Stoped at most once.
            if (IsStarted)
            {
                if (_watcher != null)
                {
                    _watcher.Stop();
                    _watcher.Dispose();
                    IsStarted = false;
                    logger.Debug("Geo coordinate watcher stoped");
                    RaiseStoped();
                }
            }
        }

        public static bool CheckAvailable(int timeout = DEFAULT_START_TIMEOUT)
        {
            if (IsWindows7AndAbove())
            {
                using (GeoCoordinateWatcher watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High))
                {
                    watcher.MovementThreshold = 100;
                    watcher.TryStart(false, TimeSpan.FromSeconds(timeout));

                    // Initializing also counts as available, so a sensor that has not produced a
                    // fix yet still returns true. The using block disposes the watcher on both
                    // paths.
                    if (watcher.Permission == GeoPositionPermission.Granted
                        && (watcher.Status == GeoPositionStatus.Initializing
                           || watcher.Status == GeoPositionStatus.Ready))
                        return true;

                    watcher.Stop();
                }
            }
            return false;
        }

        private static bool IsWindows7AndAbove()
        {
            Version osVersion = System.Environment.OSVersion.Version;
            // Examples: 6.0 gives false, 6.1 and 6.2 give true, and any major version above 6,
            // such as 10.0, gives true.
            if ((osVersion.Major > 6) || (osVersion.Major == 6 && osVersion.Minor > 0))
                return true;
            return false;
        }

        private void _watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            if (IsStarted)
            {
                // Stops on Disabled or lost permission but still forwards the event afterwards, so
                // subscribers receive Stoped before this status change.
                if (e.Status == GeoPositionStatus.Disabled || _watcher.Permission != GeoPositionPermission.Granted)
                {
                    Stop();
                }
            }
            RaiseStatusChanged(e);
        }

        private void _watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            RaisePositionChanged(e);
        }

        #region Event raising methods

        protected void RaiseStatusChanged(GeoPositionStatusChangedEventArgs e)
        {
            EventHandler<GeoPositionStatusChangedEventArgs> handler = StatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void RaisePositionChanged(GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> handler = PositionChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        protected void RaiseStoped()
        {
            if (_disposing) return;
            EventHandler handler = Stoped;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Disposable flow implementation

        private bool disposed = false;
        
        ~LocationSensorsSource()
        {
            // The finalizer path passes false, which only marks the object disposed and leaves the
            // watcher untouched.
            Dispose(false);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected void Dispose(bool disposing)
        {
            _disposing = true;
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (IsStarted)
                    {
                        Stop();
                    }
                }
                disposed = true;
            }
        }

        #endregion

    }
}
