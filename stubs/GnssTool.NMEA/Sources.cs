// Working replacement for the GnssTool.NMEA library: serial, file and virtual sources and the
// serial port settings. The file source starts again from the first line at the end of its file.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace GnssTool.NMEA.Sources
{
    public class SerialPortConfig
    {
        private string _port;
        private int _baudRate = 4800;
        private int _dataBits = 8;
        private Parity _parity = Parity.None;
        private StopBits _stopBits = StopBits.One;

        public SerialPortConfig() { }

        public SerialPortConfig(string port, int baudRate)
        {
            _port = port;
            _baudRate = baudRate;
        }

        public virtual string Port { get { return _port; } set { _port = value; } }
        public virtual int BaudRate { get { return _baudRate; } set { _baudRate = value; } }
        public virtual int DataBits { get { return _dataBits; } set { _dataBits = value; } }
        public virtual Parity Parity { get { return _parity; } set { _parity = value; } }
        public virtual StopBits StopBits { get { return _stopBits; } set { _stopBits = value; } }

        /// <summary>Copies the other config's values through this one's setters.</summary>
        public void Update(SerialPortConfig other)
        {
            Port = other.Port;
            BaudRate = other.BaudRate;
            DataBits = other.DataBits;
            Parity = other.Parity;
            StopBits = other.StopBits;
        }
    }

    /// <summary>Reads and writes a serial port.</summary>
    public class SerialSourceHandler : SourceHandler
    {
        private readonly SerialPortConfig _config;
        private SerialPort _port;

        public SerialSourceHandler(string id, string port, int baudRate) : this(id, new SerialPortConfig(port, baudRate)) { }

        public SerialSourceHandler(SerialPortConfig config) : this(null, config) { }

        public SerialSourceHandler(string id, SerialPortConfig config) : base(id)
        {
            _config = config;
        }

        protected override bool StartImpl()
        {
            var port = new SerialPort(_config.Port, _config.BaudRate, _config.Parity, _config.DataBits, _config.StopBits);
            port.DataReceived += (s, e) =>
            {
                try
                {
                    var buffer = new byte[port.BytesToRead];
                    int count = port.Read(buffer, 0, buffer.Length);
                    if (count > 0) OnReceived(buffer.Take(count).ToArray());
                }
                catch (Exception) { } // the port was closed meanwhile
            };
            port.Open();
            _port = port;
            return true;
        }

        protected override void StopImpl()
        {
            var port = _port;
            _port = null;
            if (port != null) port.Close();
        }

        public override void Write(byte[] data)
        {
            var port = _port;
            if (port == null) throw new InvalidOperationException("The port is not open.");
            port.Write(data, 0, data.Length);
            base.Write(data);
        }
    }

    /// <summary>
    /// Plays an NMEA text file: Count lines every Period milliseconds. At the end of the file it
    /// starts again from the first line.
    /// </summary>
    public class FileSourceHandler : SourceHandler
    {
        private readonly object _tickLock = new object();
        private string _fileName;
        private int _period = 1000;
        private int _count = 1;
        private double _progress;
        private string[] _lines;
        private int _next;
        private Timer _timer;

        public FileSourceHandler() { }

        public FileSourceHandler(string fileName, int period, int count) : this(null, fileName, period, count) { }

        public FileSourceHandler(string id, string fileName, int period, int count) : base(id)
        {
            _fileName = fileName;
            _period = period;
            _count = count;
        }

        public virtual string FileName { get { return _fileName; } set { _fileName = value; } }
        public virtual int Period { get { return _period; } set { _period = value; } }
        public virtual int Count { get { return _count; } set { _count = value; } }

        /// <summary>The part of the file played, from 0 to 1.</summary>
        public virtual double Progress { get { return _progress; } set { _progress = value; } }

        protected override bool StartImpl()
        {
            lock (_tickLock)
            {
                _lines = File.ReadAllLines(FileName).Where(l => l.Trim().Length > 0).ToArray();
                _next = 0;
                Progress = 0;
                _timer = new Timer(Tick, null, Period, Period);
            }
            return true;
        }

        protected override void StopImpl()
        {
            lock (_tickLock)
            {
                if (_timer != null) _timer.Dispose();
                _timer = null;
            }
        }

        private void Tick(object unused)
        {
            lock (_tickLock)
            {
                if (_timer == null || !IsRunning || _lines.Length == 0) return;
                for (int i = 0; i < Count; i++)
                {
                    if (_next >= _lines.Length) _next = 0;
                    OnReceived(Encoding.ASCII.GetBytes(_lines[_next++] + "\r\n"));
                }
                Progress = (double)_next / _lines.Length;
            }
        }
    }

    /// <summary>A source fed by code: Read delivers bytes as received, Write as sent.</summary>
    public class VirtualSourceHandler : SourceHandler
    {
        public VirtualSourceHandler() { }

        public VirtualSourceHandler(string name) : base(name) { }

        public void Read(byte[] data)
        {
            OnReceived(data);
        }
    }

    public class SerialPortDetectorProgressEventArgs : EventArgs
    {
        public SerialPortDetectorProgressEventArgs(double progress)
        {
            Progress = progress;
        }

        /// <summary>Percent of the ports and baud rates tried.</summary>
        public double Progress { get; private set; }

        /// <summary>Set by the handler to stop the detection.</summary>
        public bool CancellationPending { get; set; }
    }

    /// <summary>Finds the serial ports that give valid NMEA sentences, and at which baud rate.</summary>
    public class SerialPortDetector
    {
        private static readonly int[] BaudRates = { 4800, 38400, 9600, 19200, 57600, 115200 };

        /// <summary>How long each port and baud rate is listened to, in milliseconds.</summary>
        private const int ListenTime = 2500;

        public event EventHandler<SerialPortDetectorProgressEventArgs> Progress;

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public SerialPortConfig[] Detect()
        {
            var ports = GetPortNames();
            var found = new System.Collections.Generic.List<SerialPortConfig>();
            for (int p = 0; p < ports.Length; p++)
            {
                for (int b = 0; b < BaudRates.Length; b++)
                {
                    bool valid = GivesSentences(ports[p], BaudRates[b]);
                    if (valid) found.Add(new SerialPortConfig(ports[p], BaudRates[b]));

                    var args = new SerialPortDetectorProgressEventArgs(100.0 * (p * BaudRates.Length + (valid ? BaudRates.Length : b + 1)) / (ports.Length * BaudRates.Length));
                    var handler = Progress;
                    if (handler != null) handler(this, args);
                    if (args.CancellationPending) return found.ToArray();
                    if (valid) break;
                }
            }
            return found.ToArray();
        }

        private bool GivesSentences(string portName, int baudRate)
        {
            try
            {
                using (var port = new SerialPort(portName, baudRate) { ReadTimeout = 500, NewLine = "\n" })
                {
                    port.Open();
                    var end = DateTime.Now.AddMilliseconds(ListenTime);
                    while (DateTime.Now < end)
                    {
                        try
                        {
                            if (Utils.NmeaChecksum.IsValid(port.ReadLine().Trim())) return true;
                        }
                        catch (TimeoutException) { }
                    }
                }
            }
            catch (Exception) { } // the port can't be opened or read
            return false;
        }
    }
}
