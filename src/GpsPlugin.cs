/*
 * Gathers positions, status and text from NMEA device sources and the operating system's location
 * services, and republishes them as plugin events through the host event manager.
 * OnImportsSatisfied builds the caster, the black box recorder and a repeating timer. The "start"
 * and "stop" host messages open and close the configured devices through Start and Stop. Each
 * parsed sentence either feeds a smoothing PositionStack or is turned straight into a status,
 * time, AIS or notification event. Every timer tick publishes one "gps:position" event from the
 * stack's averaged state. Raw bytes from every source are handed to the black box recorder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using GisCore;
using GisCore.PluginInterfaces;
using GisCore.Plugins;
using GisCore.WPF;
using GnssTool.NMEA;
using GnssTool.NMEA.Formatters;
using GnssTool.NMEA.Sentences;
using GnssTool.NMEA.Sources;
using GnssTool.NMEA.Utils;
using Telerik.Windows.Controls;
using GisCore.Extensions.StringExtension;
using WELNEVEL.SystemEx;
using GisCore.EventManager;
using GisCore.StateEvents;
using System.Device.Location;

namespace GpsPlugin {
	[Export(typeof(IGps))]
	[Export()]
	public class GpsPlugin : SinglePlugin, IGps {

		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Static copy of the imported MEF manager, filled in OnImportsSatisfied, so the static
		/// GetSaveBlackBoxCommand can resolve the plugin instance without a reference to it.
		/// </summary>
		static IMEFManager MEFManager = null;

		#region FIELDS

		/// <summary>
		/// DOP thresholds for the GSA status. Above 3 the quality is Bad, above 2 it is No; both
		/// limits are applied to PDOP and HDOP alike.
		/// </summary>
		private const double PDOP_ERROR_LIMIT = 3d;
		private const double PDOP_WARNING_LIMIT = 2d;
		/// <summary>
		/// Seconds after the last received position during which the stack still reports a fix.
		/// </summary>
		private const int FIX_TIME_LIMIT = 3;
		private const int SENTENCE_TIMER_INTERVAL = 2000;
		private const int NOTIF_WINDOW_FADEOUT_INTERVAL = 2;

		/// <summary>
		/// Event names indexed by the PublishedMessages enum, so the order here must stay the same
		/// as the enum values 0 to 8.
		/// </summary>
		private String[] PUBLISHED_MESSAGES = { "gps:nmea", "gps:position", "gps:status", "gps:time", "gps:vdm", "gps:vdo", "Notification", "gps:timeout", "gps:error" };
		private volatile object _locker = new object();

		/// <summary>
		/// Kept in a field so Dispose can detach exactly the delegate that OnImportsSatisfied
		/// attached to the timer.
		/// </summary>
		private System.Timers.ElapsedEventHandler _sentenceTimerElapsedHandler;
		private System.Timers.Timer _sentenceTimer = null;
		/// <summary>
		/// Shared between the sentence handlers, which add positions, and the timer, which reads
		/// averages; it synchronises on its own lock.
		/// </summary>
		private PositionStack _positionStack = new PositionStack();
		private NmeaCasterNPC _caster;
		private bool _isDisposing = false;
		private LocationSensorsSource _locationSensorsSource;

		private RelayCommand _gpsStartCommand;


		#endregion FIELDS



		#region IMPORTS
		[Import()]
		private IControlManager _controlManager = null;

		[Import(typeof(IPluginEventManager))]
		private IPluginEventManager _eventManager = null;

		[Import()]
		private GpsPluginProperties _properties = null;

		[Import(typeof(IMapPlugin))]
		private IMapPlugin _agrMapWindow = null;

		[Import(typeof(IMEFManager))]
		private IMEFManager _mefManager = null;

		#endregion IMPORTS


		/// <summary>
		/// Quality from the most recent GGA sentence, reported alongside each GSA status event.
		/// </summary>
		GGAFormatter.TQuality FixQuality {
			get;
			set;
		}

		internal NmeaCasterNPC Caster {
			get { return _caster; }
		}

		internal BlackBoxRecorder BlackBox {
			get;
			private set;
		}

		private bool _isNavisStarted = false;

		private bool _isAntenaCalibrationEnabled = false;

		#region CONSTRUCTOR
		/// <summary>
		/// The handler is created here, before imports are satisfied, so the same delegate instance
		/// can be attached and later removed.
		/// </summary>
		public GpsPlugin() {
			_sentenceTimerElapsedHandler = new ElapsedEventHandler(SentenceTimer_Elapsed);
		}
		#endregion CONSTRUCTOR



		#region SinglePlugin members


		/// <summary>
		/// Uvolnění veškerých vnějších zdrojů a zdrojů vázaných na tuto instanci
		/// </summary>
		protected override void Dispose(bool disposing) {
			Logger.Debug("started");

			Logger.Info("null");

			// Set before teardown so the timer handler and NotifyGPSError stop acting while
			// sources are being closed.
			_isDisposing = true;

			try {
				// The field is cleared before stopping, so the timer is detached and disposed only
				// once even if Dispose runs again.
				var timer = _sentenceTimer;
				_sentenceTimer = null;

				if (timer != null) {
					timer.Elapsed -= _sentenceTimerElapsedHandler;
					timer.Stop();
					timer.Close();
					timer.Dispose();
				}

				// Unhooked, so a settings update after teardown no longer reaches the cleared timer.
				this._properties.Updated -= _properties_Updated;


			}
			catch (Exception e) {
				Logger.ErrorException(e.Message, e);
			}

			// Each release step has its own try block, so a failure in Stop does not skip
			// disposing the black box or releasing the event registration.
			if (disposing) {
				try {
					this.Stop();
				}
				catch (Exception e) {
					Logger.ErrorException(e.Message, e);
				}

				try {
					BlackBox.Dispose();
				}
				catch (Exception e) {
					Logger.ErrorException(e.Message, e);
				}

				try {
					this._eventManager.ReleaseEventHandler(this);
				}
				catch (Exception e) {
					Logger.ErrorException(e.Message, e);
				}

			}

			Logger.Debug("ended");
		}

		/// <summary>
		/// Binds the ribbon button to a command that calls startGps, then starts the sources once
		/// straight away.
		/// </summary>
		public override void Initialized() {
			Logger.Debug("started");
			var control = _controlManager.GetMenuControl(typeof(StartGpsCommandBtn)) as StartGpsCommandBtn;
			(control.Control as RadRibbonButton).Command = new RelayCommand(param => GpsStartCommandImpl());

			startGps();

			Logger.Debug("ended");
		}

		/// <summary>
		/// Nastavení závislostí po té co jsou dostupné všechny MEF závislosti
		/// </summary>
		public override void OnImportsSatisfied() {
			Logger.Debug("started");

			try {
				Logger.Info("+");

				// Published to the static field here because GetSaveBlackBoxCommand has no
				// instance to read the import from.
				MEFManager = _mefManager;
				this._properties.Updated += new EventHandler(_properties_Updated);

				// Registers for the host messages that NotifyEvent handles; any other message name
				// makes NotifyEvent throw.
				this._eventManager.RegisterEvent(this, NAVIS_START_MSG);
				this._eventManager.RegisterEvent(this, NAVIS_STOP_MSG);

				Logger.Info("+ BlackBox");
				// BlackBox and the caster must exist before the timer starts and before Start or
				// UpdateHotSwapProperties run, as those use both.
				this.BlackBox = new BlackBoxRecorder();

				Logger.Info("+ caster");
				// All four caster events are routed into this class: parsed sentences feed the
				// stack, correct sentences and timeouts are republished, raw bytes go to the black
				// box.
				this._caster = new NmeaCasterNPC();
				this._caster.ParsedSentence += new NmeaEventHandler<Sentence>(caster_ParsedSentence);
				this._caster.CorrectSentence += new NmeaEventHandler<string>(caster_CorrectSentence);
				this._caster.Timeout += new NmeaEventHandler<bool>(caster_Timeout);
				this._caster.Raw += new NmeaEventHandler<byte[]>(caster_Raw);

				Logger.Info("+ UpdateHotSwap");


				// The timer drives position publishing from construction on, whether or not
				// sources are open; with no fix it publishes only fix=false.
				this._sentenceTimer = new System.Timers.Timer();
				this._sentenceTimer.Elapsed += _sentenceTimerElapsedHandler;
				this._sentenceTimer.Interval = _properties.SentenceTimerInterval;
				this._sentenceTimer.AutoReset = true;
				this._sentenceTimer.Enabled = true;

				Logger.Info("-");

				Logger.Debug("ended");
			}
			catch (Exception e) {
				Logger.ErrorException(null, e);
				throw;
			}
		}

		/// <summary>
		/// On a settings change the sources are restarted with the new values only while navigation
		/// is started. The timer interval is always updated, and a connected or disconnected notice
		/// is sent based on whether the first configuration is active.
		/// </summary>
		void _properties_Updated(object sender, EventArgs e) {
			Logger.Debug("started");

			if (_isNavisStarted) {
				try {
					this.Stop();
					this.ApplyProperties();
					this.Start();
				}
				catch (Exception ex) {
					this.NotifyGPSError(ex.Message);
				}
			}

			_sentenceTimer.Interval = _properties.SentenceTimerInterval;

			// Only the first configuration decides the notice, so e.g. an inactive first device
			// with an active second one still reports "GPS odpojena.".
			var firstDevCfg = _properties.Configs.FirstOrDefault();
			this.SendNotify("I", (firstDevCfg != null && firstDevCfg.IsActive) ? "GPS připojena." : "GPS odpojena.");

			Logger.Debug("ended");
		}

		/// <summary>
		/// Rebuilding the queue with the new smoothing size discards all collected positions.
		/// </summary>
		void PositionSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
			this._positionStack.SetNewQueue(_properties.PositionSmoothing);
		}



		private void ApplyProperties() {
			this.UpdateHotSwapProperties();
		}

		void properties_Updated(object sender, EventArgs e) {
			Logger.Debug("started");

			if (_isNavisStarted) {
				try {
					this.Stop();

					this.ApplyProperties();

					this.Start();
				}
				catch (Exception ex) {
					this.NotifyGPSError(ex.Message);
				}
			}

			Logger.Debug("ended");
		}

		/// <summary>
		/// Copies the settings that can change while running into the black box, caster,
		/// calibration flag and position stack; the new stack queue starts empty.
		/// </summary>
		private void UpdateHotSwapProperties() {
			Logger.Debug("started");

			if (this._properties != null) {
				this.BlackBox.TimeLoop = _properties.BlackBoxTimeLoop;
				this._caster.TimeoutInterval = _properties.Timeout;
				this._caster.IsChecksumEnabled = _properties.IsChecksumEnabled;

				this._isAntenaCalibrationEnabled = _properties.IsAntenaCalibrationEnabled;
				this._positionStack.SetNewQueue(_properties.PositionSmoothing);
			}

			Logger.Debug("ended");
		}



		#endregion SinglePlugin members


		#region IPlugin members

		public string Name {
			get { return this.GetType().FullName; }
		}

		public override string Title {
			get { return "GPS navigace"; }
		}

		public string Description {
			get { return null; }
		}

		public Bitmap Icon {
			get { return null; }
		}

		public string Version {
			get { return null; }
		}

		public PluginDependence[] Dependencies {
			get { return null; }
		}

		#endregion IPlugin members

		public string Id {
			get { return this.GetType().Name; }
		}

		const String NAVIS_START_MSG = "start";
		const String NAVIS_STOP_MSG = "stop";
		/// <summary>
		/// Handles the two host messages registered in OnImportsSatisfied; any other name raises an
		/// ApplicationException.
		/// </summary>
		public override void NotifyEvent(IPluginInfo sender, PluginEvent e) {
			switch (e.Name) {
				case NAVIS_START_MSG:
					// Set first, so errors of this first start reach the host.
					_isNavisStarted = true;
					this.ApplyProperties();
					this.Start();
					break;
				case NAVIS_STOP_MSG:
					// Cleared, so later settings updates do not start the sources again.
					_isNavisStarted = false;
					this.Stop();
					break;
				default:
					throw new ApplicationException("Unhadled message:" + e.Name);
			}
		}

		/// <summary>
		/// Builds a space-separated list of the devices Start would open, serial ones with their
		/// baud rate; e.g. a serial config named A at 4800 baud and a file config named B give " A
		/// (4800) B". An empty string means no device is in use.
		/// </summary>
		public string GetPortNames() {
			Logger.Debug("started");

			String ret = string.Empty;

			DevConfig[] cfgs = _properties.Configs.ToArray();

			for (int i = 0; i < cfgs.Length; i++) {
				DevConfig cfg = cfgs[i];
				// Same rule as in Start: active and at least one of GNSS, AIS or autopilot roles.
				bool isUsed = (cfg.IsActive == true && (cfg.IsGNSS == true || cfg.IsAIS == true || cfg.IsAutoPilot == true));
				String inf;
				if (cfg.Configuration is SerialSourceConfig) {
					inf = String.Format("{0} ({1})", cfg.Name, (cfg.Configuration as SerialSourceConfig).BaudRate);
				} else {
					inf = cfg.Name;
				}
				if (isUsed) ret += " " + inf;

			}

			return ret;
		}

		/// <summary>
		/// Closes any open sources, then opens one source per used configuration. Location-service
		/// configs go to the system sensor path; every other type goes through CreateSource with a
		/// role picked by GetDeviceType.
		/// </summary>
		public void Start() {
			Logger.Debug("started");
			Logger.Info("+");

			// Monitor locks are re-entrant, so the nested locks taken in Stop and CreateSource on
			// the same object do not block this thread.
			lock (_locker) {
				this.Stop();

				DevConfig[] cfgs = _properties.Configs.ToArray();
				for (int i = 0; i < cfgs.Length; i++) {
					DevConfig cfg = cfgs[i];

					// True when the device is active and has at least one role, meaning the device
					// should be opened.
					bool isUsed = (cfg.IsActive == true && (cfg.IsGNSS == true || cfg.IsAIS == true || cfg.IsAutoPilot == true));

					if (isUsed) {

						if (cfg.Configuration is LocationSensorSourceConfig) {
							_locationSensorsSource = new LocationSensorsSource((LocationSensorSourceConfig)cfg.Configuration);
							// Sensor positions arrive through the PositionChanged handler and join
							// the same position stack as NMEA positions.
							_locationSensorsSource.StatusChanged += new EventHandler<GeoPositionStatusChangedEventArgs>(_locationSensorsSource_StatusChanged);
							_locationSensorsSource.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(_locationSensorsSource_PositionChanged);

							_locationSensorsSource.Stoped += (s, e) => {
								NotifyGPSError("Location services turned off");
							};
							_locationSensorsSource.Start();
						}
						else {
							this.CreateSource(GetDeviceType(cfg), cfg);
						}
					}
				}

			}

			Logger.Info("-");
			Logger.Debug("ended");
		}



		/// <summary>
		/// Disposes and removes all caster sources and stops the location source under the lock,
		/// then empties the position stack so stale positions do not count as a fix after a
		/// restart.
		/// </summary>
		public void Stop() {
			Logger.Debug("started");
			Logger.Info("+");

			lock (_locker) {
				this._caster.Sources.ForEach(sh => sh.Dispose());

				if (_locationSensorsSource != null) {
					_locationSensorsSource.Stop();
				}

				Logger.Info("+ClearSources");
				this._caster.ClearSources();

				// Forces a collection and waits for pending finalizers before the lock is released
				// and any following Start opens devices again.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Logger.Info("-ClearSources");

			}

			this._positionStack.Reset();

			Logger.Info("-");
			Logger.Debug("ended");
		}

		/// <summary>
		/// Turns a location-service reading into an RMC formatter so it passes the same checks and
		/// averaging as a real RMC sentence. Status is always Active, so every reading is accepted
		/// by the stack. Speed is converted from m/s to knots, e.g. 10 m/s becomes about 19.44
		/// knots.
		/// </summary>
		void _locationSensorsSource_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e) {
			Logger.Debug("started");
			try {
				GeoCoordinate coordinate = e.Position.Location ;
				bool isFix = _locationSensorsSource.IsFix;
				var rmc = new GnssTool.NMEA.Formatters.RMCFormatter() {
					Date = e.Position.Timestamp.DateTime,
					Latitude = coordinate.Latitude,
					Longitude = coordinate.Longitude,
					Course = coordinate.Course,
					Speed = coordinate.Speed * 1.94384449, //conversion from m/s to Knot
					Status = GnssTool.NMEA.Formatters.NMEAStatus.Active,
					MagneticVariation = Double.NaN,
					Mode = GnssTool.NMEA.Formatters.RMCFormatter.TMode.Estimated,
					Talker = null
				};
				// Any failure while building or adding the position is logged and dropped, so one
				// bad reading does not stop later ones.
				_positionStack.Add(rmc);
			}
			catch (Exception ex) {
				Logger.ErrorException(ex.Message, ex);
			}
			Logger.Debug("ended");
		}

		void _locationSensorsSource_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e) {
		}

		public IEnumerable<DevConfig> GetGpsDevices() {
			return this._properties.Configs.Where(c => c.IsGNSS == true);
		}

		/// <summary>
		/// Roles are checked in a fixed order, so a config marked both GNSS and AIS is opened as
		/// GNSS; a config with no role throws.
		/// </summary>
		NmeaDeviceTypes GetDeviceType(DevConfig cfg) {
			if (cfg.IsGNSS == true) return NmeaDeviceTypes.GNSS;
			else if (cfg.IsAIS == true) return NmeaDeviceTypes.AIS;
			else if (cfg.IsAutoPilot == true) return NmeaDeviceTypes.Autopilot;
			else throw new InvalidOperationException("NmeaDeviceType cannot be determined");

		}

		public enum NmeaDeviceTypes {
			GNSS = 0, AIS = 1, Autopilot = 2
		}

		private enum GpsQuality {
			Ok = 0, Warning = 1, Error = 2, Fatal = 3
		}

		private enum PublishedMessages {
			NMEA = 0, Position = 1, Status = 2, Time = 3, VDM = 4, VDO = 5, Notification = 6, Timeout = 7, Error = 8
		}

		/// <summary>
		/// Disposes the handler before removing it from the caster; a null handler is ignored.
		/// </summary>
		private void DestroySource(SourceHandler source) {
			if (source != null) {
				source.Dispose();
				this._caster.RemoveSource(source);
			}
		}


		/// <summary>
		/// Opens one device source named after its role and registers it with the caster. Any
		/// handler SourceHandler.GetSource returns for that name is destroyed first. Opening errors
		/// are logged, reported to the user and give null.
		/// </summary>
		private SourceHandler CreateSource(NmeaDeviceTypes device, DevConfig config) {
			Logger.Debug("started");

			lock (_locker) {

				SourceHandler newHandler = null;

				string name = device.ToString();

				//odstraň stejný zdroj, pokud už existuje
				this.DestroySource(SourceHandler.GetSource(name));


				String inf = string.Empty;
				try {

					if (config.Configuration is SerialSourceConfig) {
						inf = string.Format("port {0} ({1})", (config.Configuration as SerialSourceConfig).Port, (config.Configuration as SerialSourceConfig).BaudRate);
						// The serial port and baud rate are recorded in inf before opening, so the
						// error notice can name the device that failed.
						newHandler = new SerialSourceHandlerNPC(name, (SerialPortConfig)(config.Configuration));
					}
					else if (config.Configuration is FileSourceConfig) {
						inf = string.Format("file {0}", (config.Configuration as FileSourceConfig).InputFile);
						FileSourceConfig cfg = (FileSourceConfig)(config.Configuration);
						// Environment variables in the input file path are expanded before the
						// file handler is created.
						newHandler = new FileSourceHandlerNPC(name, cfg.InputFile.EvaluateEnvironmentVariables(), cfg.Delay, cfg.Count);
					}
					else if (config.Configuration is BlackBoxSourceConfig) {
						inf = "BlackBox";
						throw new NotSupportedException("BlackBox source is not implemented yet.");
					}
					else {
						// Unknown configuration types give null without any error notice.
						return null;
					}

					// The handler is started before it is added to the caster, so a handler whose
					// Start throws is never registered.
					if (newHandler != null) {
						newHandler.Start();
						_caster.AddSource(newHandler);
					}

				}

				catch (Exception e) {
					// Any opening failure turns into a null result plus an error notice "Nelze
					// otevřít" followed by the device description.
					newHandler = null;
					Logger.ErrorException(e.Message, e);
					this.NotifyGPSError("Nelze otevřít " + inf);
				}

				return newHandler;
			}
		}

		/// <summary>
		/// Error notices are sent only while navigation is started and the plugin is not being
		/// disposed. They are sent synchronously on the WPF UI thread, since errors can arise on
		/// source or timer threads.
		/// </summary>
		private void NotifyGPSError(String message) {
			if (_isNavisStarted && !_isDisposing) {

				Application.Current.Dispatcher.Invoke(new Action(() => {
					SendNotify("E", message);
				}));
			}
		}


		/// <summary>
		/// Shifts the antenna position by the configured X/Y offset, rotated by the current course.
		/// With NaN course or a zero offset it returns an unshifted copy.
		/// </summary>
		private Coordinate ApplyCalibrations(Coordinate coordinate, double course) {
			Logger.Debug("started");

			if (double.IsNaN(course)) return new Coordinate(coordinate);
			var x = _properties.Calibration.X;
			var y = _properties.Calibration.Y;

			if (x == 0 && y == 0) return new Coordinate(coordinate);

			// The offset becomes a distance and an angle measured from the Y axis toward X; e.g.
			// X=1, Y=0 gives magnitude 1 and angle 90, so the point moves 1 unit at course+90
			// degrees.
			var magnitude = Math.Sqrt(x * x + y * y);
			var angle = Math.Atan2(x, y) * 180 / Math.PI;

			// The offset is in the ship's frame, so it turns with the course.
			return coordinate.TranslateByDegree(magnitude, course + angle);
		}

		/// <summary>
		/// Turns a compass course into an angle counted counterclockwise from east: 450 minus the
		/// course, wrapped below 360. E.g. course 0 gives 90, course 90 gives 0 and course 270
		/// gives 180.
		/// </summary>
		private double GetAngle(double course) {
			double rawAngle = 360 - course + 90;
			return (rawAngle < 360) ? rawAngle : rawAngle - 360;
		}

		/// <summary>
		/// Stores the raw bytes of every source under the source's name in the black box recorder.
		/// </summary>
		private void caster_Raw(SourceHandler sender, byte[] e) {
			BlackBox.Record(sender.Name, e);
		}

		/// <summary>
		/// Republishes a caster timeout as "gps:timeout", with the source name and the status flag
		/// the caster passed.
		/// </summary>
		private void caster_Timeout(SourceHandler sender, bool e) {
			Logger.Debug("started");

			if (sender == null) throw new ArgumentNullException("sender");

			PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Timeout]);
			pe.Data.Add("Source", sender.Name);
			pe.Data.Add("Status", e);

			this._eventManager.RaiseEvent(this, pe);

			Logger.Debug("ended");
		}

		private void caster_CorrectSentence(SourceHandler sender, String e) {
			Logger.Debug("started");

			if (sender == null) throw new ArgumentNullException("sender");
			if (e == null) throw new ArgumentNullException("e");

			// Every accepted sentence is also republished verbatim as "gps:nmea" under the key
			// "nmea".
			PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.NMEA]);
			pe.Data.Add("nmea", e);

			_eventManager.RaiseEvent(this, pe);

			Logger.Debug("ended");
		}

		/// <summary>
		/// Routes each approved parsed sentence by its formatter name. RMC, GNS, GLL and GGA feed
		/// the position stack, and GNS and GGA also publish satellite counts. ZDA, GSA, VDM, VDO,
		/// ALR and TXT each publish their own event; other names are ignored. Any exception is
		/// logged with the sentence text and does not reach the caster.
		/// </summary>
		private void caster_ParsedSentence(SourceHandler sender, Sentence e) {
			Logger.Debug("started");

			try {
				if (sender == null) throw new ArgumentNullException("sender");
				if (e == null) throw new ArgumentNullException("e");


				if (e is IApprovedSentenceFields) {

					switch ((e as IApprovedSentenceFields).Formatter) {
						case "RMC": {
								_positionStack.Add(new RMCFormatter(e as ParametricSentence));
								break;
							}
						case "GNS": {
								GNSFormatter gns = new GNSFormatter(e as ParametricSentence);
								_positionStack.Add(gns);

								PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Status]);
								pe.Data.Add("satelitesCnt", gns.TotalSatellites);
								_eventManager.RaiseEvent(this, pe);

								break;
							}
						case "GLL": {
								_positionStack.Add(new GLLFormatter(e as ParametricSentence));
								break;
							}
						case "GGA": {
								GGAFormatter gga = new GGAFormatter(e as ParametricSentence);
								_positionStack.Add(gga);
								// Stored so the next GSA status event can carry the fix quality
								// from the latest GGA.
								this.FixQuality = gga.Quality;

								PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Status]);
								pe.Data.Add("satelitesCnt", (int)gga.SatelitesCount);
								_eventManager.RaiseEvent(this, pe);
								break;
							}
						case "ZDA": {
								ZDAFormatter zda = new ZDAFormatter(e as ParametricSentence);

								PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Time]);
								pe.Data.Add("datetime", zda.Date);
								pe.Data.Add("systemtime", DateTime.Now);
								_eventManager.RaiseEvent(this, pe);

								break;
							}
						case "GSA": {
								GSAFormatter gsa = new GSAFormatter(e as ParametricSentence);

								// Classification order matters: a DGPS fix wins even with high
								// DOP. Otherwise a manual 3D mode or a DOP above 3 is Bad, a DOP
								// above 2 is No, and the rest is Received. E.g. PDOP 2.5 with HDOP
								// 1.2 gives No.
								Quality quality;
								if (gsa.FixMode == GSAFormatter.TFixMode.DGPSFix) {
									quality = Quality.Gps;
								}
								else if ((gsa.Mode == GSAFormatter.TOperatingMode.Manual && gsa.FixMode == GSAFormatter.TFixMode.Fix3D) || gsa.PDOP > PDOP_ERROR_LIMIT ||
										 gsa.HDOP > PDOP_ERROR_LIMIT) {
									quality = Quality.Bad;
								}
								else if ((gsa.PDOP > PDOP_WARNING_LIMIT) || (gsa.HDOP > PDOP_WARNING_LIMIT)) {

									quality = Quality.No;

								}
								else {
									quality = Quality.Received;
								}

								PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Status]);
								pe.Data.Add("quality", quality);
								pe.Data.Add("fix", this.FixQuality);
								pe.Data.Add("mode", gsa.Mode);
								pe.Data.Add("fixmode", gsa.FixMode);
								pe.Data.Add("hdop", gsa.HDOP);
								pe.Data.Add("pdop", gsa.PDOP);
								pe.Data.Add("vdop", gsa.VDOP);

								_eventManager.RaiseEvent(this, pe);

								break;
							}
						case "VDM": {
								PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.VDM]);
								pe.Data.Add("Source", sender.Name);
								if (e is EncapsulationGroup) {
									pe.Data.Add("EncapsulationGroup", e);
								}

								_eventManager.RaiseEvent(this, pe);

								break;
							}
						case "VDO": {
								PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.VDO]);
								pe.Data.Add("Source", sender.Name);
								if (e is EncapsulationGroup) {
									pe.Data.Add("EncapsulationGroup", e);
								}

								_eventManager.RaiseEvent(this, pe);
								break;
							}
						case "ALR": {
								if (e is ParametricSentence) {
									PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Notification]);

									try {
										var ps = (e as ParametricSentence);
										// For both ALR and TXT the last field of the sentence is
										// taken as the message text; a failure there is logged and
										// no event is sent.
										string msg = ps.Fields[ps.Fields.Count() - 1];
										pe.Data.Add("type", "W");
										pe.Data.Add("text", msg);
										_eventManager.RaiseEvent(this, pe);

									}
									catch (Exception ex) {
										Logger.Error(ex);
									}
								}
								break;
							}
						case "TXT": {
								if (e is ParametricSentence) {
									PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Notification]);

									try {
										var ps = (e as ParametricSentence);
										string msg = ps.Fields[ps.Fields.Count() - 1];
										pe.Data.Add("type", "T");
										pe.Data.Add("text", msg);
										_eventManager.RaiseEvent(this, pe);

									}
									catch (Exception ex) {
										Logger.Error(ex);
									}
								}
								break;
							}
					}
				}

			}
			catch (Exception ex) {
				Logger.ErrorException("Plugin failed to publish message. Sentence=" + e.ToString(), ex);
			}

			Logger.Debug("ended");

		}


		/// <summary>
		/// Publishes one "gps:position" event per tick with the fix flag and, while there is a fix,
		/// course, speeds, altitude and the latest position with its GPS and system times.
		/// </summary>
		private void SentenceTimer_Elapsed(object sender, ElapsedEventArgs e) {
			Logger.Debug("started");

			// Once disposing starts, ticks return without publishing and without re-enabling the
			// timer.
			if (_isDisposing) return;
			System.Timers.Timer timer = (System.Timers.Timer)sender;

			// The timer is switched off while a tick runs, so ticks that fire during a slow run
			// see it disabled and return, and runs do not overlap.
			if (!timer.Enabled) return;
			try {
				timer.Enabled = false;

				var eveGP = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Position]);
				eveGP.Data.Add("fix", _positionStack.HasFix);
				if (_positionStack.HasFix) {

					eveGP.Data.Add("course", _positionStack.Course);
					eveGP.Data.Add("speed", _positionStack.Speed);
					eveGP.Data.Add("rawSpeed", _positionStack.RawSpeed);
					eveGP.Data.Add("altitude", _positionStack.Altitude);
					var lp = _positionStack.Last;
					if (lp != null) {
						// With antenna calibration enabled, the published position is the latest
						// raw position shifted along the smoothed course; the speed and course
						// values themselves are not shifted.
						var pos = _isAntenaCalibrationEnabled ? ApplyCalibrations(lp.Position, _positionStack.Course) : lp.Position;

						eveGP.Data.Add("latitude", pos.Latitude);
						eveGP.Data.Add("longitude", pos.Longitude);
						eveGP.Data.Add("gpstime", lp.AbsoluteTime);
						eveGP.Data.Add("systemtime", lp.SystemTime);
					}
				}
				_eventManager.RaiseEvent(this, eveGP);

			}
			catch (Exception ex) {
				Logger.ErrorException(ex.Message, ex);
			}
			finally {
				// Re-enables the timer after every run, including failed ones, unless disposal has
				// begun meanwhile.
				if (!_isDisposing) {
					try {
						timer.Enabled = true;
					}
					catch (Exception ex) {
						Logger.Fatal(ex.Message, ex.StackTrace);
					}
				}
			}

			Logger.Debug("ended");
		}

		/// <summary>
		/// Keeps recent position epochs keyed by sentence time of day. Speed and course are derived
		/// from the queue average taken before the newest epoch was added and the average after,
		/// not from single fixes.
		/// </summary>
		private class PositionStack {

			LimitedQueue<PositionItem> _queue;
			private volatile object _locker = new object();

			/// <summary>
			/// The default queue limit is 20 epochs.
			/// </summary>
			public PositionStack()
				: this(20) {

			}

			public PositionStack(int limit) {
				_queue = new LimitedQueue<PositionItem>(limit);
			}

			/// <summary>
			/// A fix means the newest epoch was received less than 3 seconds ago by the local
			/// clock; e.g. an epoch received 2.5 s ago counts, one received 3 s ago does not.
			/// </summary>
			public bool HasFix {
				get {
					lock (_locker) {
						return _queue.Count > 0 && (DateTime.Now - _queue.Last().SystemTime).TotalSeconds < FIX_TIME_LIMIT;
					}
				}
			}

			public PositionItem Last {
				get {
					lock (_locker) {
						return _queue.LastOrDefault();
					}
				}
			}

			/// <summary>
			/// NaN without a fix. Epochs added without an altitude keep the field's default of 0,
			/// not NaN.
			/// </summary>
			public double Altitude {
				get {
					lock (_locker) {
						if (!HasFix || _queue.Count == 0) {
							return double.NaN;
						}
						else
							return _queue.Last().Altitude;
					}
				}
			}

			/// <summary>
			/// Average of the queue captured just before the newest time mark was enqueued;
			/// compared with _currentAveragePosition to derive speed and course.
			/// </summary>
			private AveragePosition _lastAveragePosition; // prumerna pozice na zacatku mereni v case
			private AveragePosition _currentAveragePosition; // prumerna pozice na konci mereni v case

			/// <summary>
			/// Speed in knots between the two queue averages: their distance times 1.943844, the
			/// same m/s-to-knot factor as above, divided by the seconds between their time marks.
			/// NaN without a fix or before both averages exist.
			/// </summary>
			public double Speed {
				get {
					lock (_locker) {
						if (!(HasFix && _lastAveragePosition != null) || _currentAveragePosition == null) {
							return double.NaN;
						}
						else {
							if (!HasFix) _currentRawSpeed = double.NaN;
							var length = _lastAveragePosition.Position.Distance(_currentAveragePosition.Position);
							return length * 1.943844 / (_currentAveragePosition.TimeMark - _lastAveragePosition.TimeMark).TotalSeconds;
						}
					}
				}
			}

			private double _currentRawSpeed;

			/// <summary>
			/// Last speed reported by an RMC sentence or location reading, passed through unchanged
			/// while there is a fix; NaN otherwise.
			/// </summary>
			public double RawSpeed {
				get {
					if (HasFix) {
						return _currentRawSpeed;
					}
					else {
						return double.NaN;
					}
				}
			}

			/// <summary>
			/// Bearing from the previous average to a fresh average of the current queue; NaN
			/// without a fix or before both averages exist.
			/// </summary>
			public double Course {
				get {
					lock (_locker) {
						if (!(HasFix && _lastAveragePosition != null) || _currentAveragePosition == null) {
							return double.NaN;
						}
						else
							return _lastAveragePosition.Position.Bearing(GetAveragePosition(_queue).Position);
					}
				}
			}

			/// <summary>
			/// Replaces the queue with an empty one of the new size, so all collected epochs are
			/// dropped.
			/// </summary>
			public void SetNewQueue(int limit) {
				_queue = new LimitedQueue<PositionItem>(limit);
			}

			public void Reset() {
				lock (_locker) {
					_queue.Clear();
				}
			}

			/// <summary>
			/// Only Active RMC sentences are added, with their speed kept as the raw speed.
			/// </summary>
			public void Add(RMCFormatter rmc) {
				rmc.ThrowIfNullEx(() => rmc);

				if (!(rmc.Status == NMEAStatus.Active)) return;

				AddPosition(new Coordinate(rmc.Longitude, rmc.Latitude), rmc.Date.TimeOfDay, rmc.Speed);
			}

			public void Add(GLLFormatter gll) {
				gll.ThrowIfNullEx(() => gll);

				if (!(gll.Status == NMEAStatus.Active)) return;

				AddPosition(new Coordinate(gll.Longitude, gll.Latitude), gll.Time.TimeOfDay);
			}

			/// <summary>
			/// A GNS position is accepted when either the GLONASS or the GPS mode is not Bad,
			/// ManualInput or Simulator; both have to be in those modes for it to be dropped.
			/// </summary>
			public void Add(GNSFormatter gns) {
				gns.ThrowIfNullEx(() => gns);

				bool validityIndicator = false;

				switch (gns.GlonassMode) {
					case GNSFormatter.TMode.Bad:
					case GNSFormatter.TMode.ManualInput:
					case GNSFormatter.TMode.Simulator:
						break;

					default:
						validityIndicator = true;
						break;
				}

				switch (gns.GpsMode) {
					case GNSFormatter.TMode.Bad:
					case GNSFormatter.TMode.ManualInput:
					case GNSFormatter.TMode.Simulator:
						break;

					default:
						validityIndicator = true;
						break;
				}

				if (validityIndicator) {
					AddPosition(new Coordinate(gns.Longitude, gns.Latitude), gns.Altitude, gns.Time.TimeOfDay, double.NaN);
				}

			}

			/// <summary>
			/// GGA positions are dropped when quality is Bad, ManualInput or Simulator; the rest
			/// are added with their altitude.
			/// </summary>
			public void Add(GGAFormatter gga) {
				gga.ThrowIfNullEx(() => gga);

				switch (gga.Quality) {
					case GGAFormatter.TQuality.Bad:
					case GGAFormatter.TQuality.ManualInput:
					case GGAFormatter.TQuality.Simulator:
						break;

					default:
						AddPosition(new Coordinate(gga.Longitude, gga.Latitude), gga.Altitude, gga.Time.TimeOfDay, double.NaN);
						break;
				}
			}

			private void AddPosition(Coordinate position, TimeSpan time, double rawSpeed) {
				AddPosition(position, double.NaN, time, rawSpeed);
			}

			private void AddPosition(Coordinate position, TimeSpan time) {
				AddPosition(position, double.NaN, time, double.NaN);
			}

			/// <summary>
			/// Merges a position into the epoch with the same time of day, creating the epoch if it
			/// does not exist yet. Sentences of one epoch, e.g. RMC and GGA with the same time,
			/// therefore update one item instead of adding two.
			/// </summary>
			private void AddPosition(Coordinate position, double altitude, TimeSpan time, double rawSpeed) {
				Logger.Debug("started");

				lock (_locker) {

					// Positions with latitude or longitude above 360 are logged and skipped
					// without touching the queue.
					if (position.Latitude > 360 || position.Longitude > 360) {
						Logger.Error("Skip invalid position lat={0} lon={1}", position.Latitude, position.Longitude);
						return;
					}

					var existing = _queue.Where(i => i.Time == time);
					PositionItem item;
					if (existing.Count() == 0) {

						// The previous average is captured only when a new time mark arrives, so
						// repeated sentences of the same epoch do not move the baseline for speed
						// and course.
						_lastAveragePosition = GetAveragePosition(_queue);

						item = new PositionItem(time);
						_queue.Enqueue(item);
					}
					else if (existing.Count() == 1) {
						item = existing.First();
					}
					else {
						// Epochs are only created when no match exists, so two items with the same
						// time mark break this method's rule.
						throw new InvalidOperationException("Item time marks must be unique.");
					}


					item.AddPosition(position, time);
					if (!double.IsNaN(altitude)) {
						item.AddAltitude(altitude, time);
					}

					// Recomputed after every added sentence, so the current average includes
					// merged updates within the newest epoch.
					_currentAveragePosition = GetAveragePosition(_queue);

					// A NaN raw speed, as from GLL, GNS or GGA, leaves the last RMC speed in
					// place.
					if (!double.IsNaN(rawSpeed)) _currentRawSpeed = rawSpeed;
				}
				Logger.Debug("ended");
			}

			/// <summary>
			/// A mean position of the queue with the time it is taken to stand for.
			/// </summary>
			private class AveragePosition {
				public Coordinate Position;
				public DateTime TimeMark;
			}

			/// <summary>
			/// Averages latitude and longitude of all epochs and stamps the result at the middle of
			/// their time span. E.g. epochs at 10:00:00 and 10:00:10 give a span of 10 s and a mark
			/// of 10:00:05; an empty queue gives null.
			/// </summary>
			private AveragePosition GetAveragePosition(IEnumerable<PositionItem> collection) {
				Logger.Debug("started");

				if (collection.Count() == 0) return null;

				AveragePosition ret = new AveragePosition() {
					Position = new Coordinate() {
						Latitude = collection.Average(i => i.Position.Latitude),
						Longitude = collection.Average(i => i.Position.Longitude),
					},
					TimeMark = collection.Last().AbsoluteTime.AddSeconds(-this.GetCollectionDeltaTime(collection) / 2)
				};

				return ret;
			}

			/// <summary>
			/// Seconds between the first and last epoch's absolute times; 0 for fewer than two
			/// epochs.
			/// </summary>
			private double GetCollectionDeltaTime(IEnumerable<PositionItem> collection) {
				Logger.Debug("staretd");
				if (collection.Count() < 2) return 0;
				return (collection.Last().AbsoluteTime - collection.First().AbsoluteTime).TotalSeconds;
			}


		}

		/// <summary>
		/// One epoch of position and altitude tied to a sentence time of day; updates must carry
		/// the same time mark.
		/// </summary>
		private class PositionItem {

			Coordinate _coordinate;
			double _altitude;

			/// <summary>
			/// Turns a time of day into an absolute time on today's date and records the local
			/// receive time, which HasFix compares against the fix time limit.
			/// </summary>
			public PositionItem(TimeSpan time) {
				this.Time = time;
				this.AbsoluteTime = DateTime.Today.AddSeconds(time.TotalSeconds);
				this.SystemTime = DateTime.Now;

				// A time of day later than the current clock is placed on the previous day; e.g.
				// at 00:00:05 a time of 23:59:58 becomes yesterday 23:59:58.
				if (DateTime.Now < this.AbsoluteTime) {
					this.AbsoluteTime = AbsoluteTime.AddDays(-1);
				}
			}

			public DateTime AbsoluteTime { get; private set; }
			public DateTime SystemTime { get; private set; }
			public TimeSpan Time { get; private set; }

			public Coordinate Position {
				get {
					return _coordinate;
				}
			}

			public double Altitude {
				get {
					return _altitude;
				}
			}

			public void AddPosition(Coordinate position, TimeSpan time) {
				if (this.Time != time) throw new ArgumentOutOfRangeException("The time marks must be equals");
				this._coordinate = position;
			}

			public void AddAltitude(double altitude, TimeSpan time) {
				if (this.Time != time) throw new ArgumentOutOfRangeException("The time marks must be equals");
				this._altitude = altitude;
			}

		}


		/// <summary>
		/// Created on first access and reused afterwards; runs the same start path as the ribbon
		/// button.
		/// </summary>
		public ICommand GpsStartCommand {
			get {
				if (_gpsStartCommand == null) {
					_gpsStartCommand = new RelayCommand(param => this.GpsStartCommandImpl());
				}
				return _gpsStartCommand;
			}
		}

		/// <summary>
		/// Publishes a "Notification" event; the callers use type "I" for information and "E" for
		/// errors.
		/// </summary>
		private void SendNotify(string type, string text) {
			PluginEvent pe = new PluginEvent(PUBLISHED_MESSAGES[(int)PublishedMessages.Notification]);
			pe.Data.Add("type", type);
			pe.Data.Add("text", text);

			_eventManager.RaiseEvent(this, pe);
		}

		/// <summary>
		/// Announces on the UI thread either that no device is in use or which devices will be
		/// opened, then opens them with Start.
		/// </summary>
		private void startGps() {
			Application.Current.Dispatcher.Invoke(new Action(() => {
				string names = GetPortNames();
				if (string.IsNullOrEmpty(names)) {
					SendNotify("E", "GPS není připojena");
				}
				else {
					SendNotify("I", "Start GPS na portu)" + names);
				}
			}));

			// Start is called even when the device list is empty; it then only closes whatever was
			// open.
			Start();

			Application.Current.Dispatcher.Invoke(new Action(() => {
			}));

		}

		private void GpsStartCommandImpl() {
			startGps();
		}

		/// <summary>
		/// Saves the black box through the plugin instance resolved from the static MEF manager and
		/// shows the returned file name. Failures are logged and shown with their stack trace.
		/// </summary>
		public static ICommand GetSaveBlackBoxCommand() {
			return new DelegateCommand(p => {
				try {
					string fileName = MEFManager.GetExportedValue<GpsPlugin>().BlackBox.Backup();
					MessageBox.Show("Záznam černé skříňky byl uložen do souboru:\n" + fileName, "Černá skříňka");
				}
				catch (Exception e) {
					Logger.Error(e.Message, e);
					MessageBox.Show(e.Message + "\n\nStack trace:\n" + e.StackTrace, "Exception");
				}
			});
		}
	}
}
