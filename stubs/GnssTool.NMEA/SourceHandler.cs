// Working replacement for the GnssTool.NMEA library: the base of every NMEA source.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GnssTool.NMEA
{
    public delegate void NmeaEventHandler<T>(SourceHandler sender, T e);

    public enum SourceHandlerStatus
    {
        Stopped,
        Running,
        Paused
    }

    /// <summary>
    /// A source of NMEA bytes. Start, Pause and Stop may be called again and from several threads;
    /// a paused source resumes on Start or on Pause.
    /// </summary>
    public abstract class SourceHandler : IDisposable
    {
        private static readonly List<WeakReference<SourceHandler>> _live = new List<WeakReference<SourceHandler>>();

        private readonly object _stateLock = new object();
        private volatile SourceHandlerStatus _status = SourceHandlerStatus.Stopped;
        private volatile bool _isEnabled = true;
        private bool _disposed;

        protected SourceHandler() : this(null) { }

        protected SourceHandler(string name)
        {
            Name = name ?? GetType().Name;
            lock (_live) _live.Add(new WeakReference<SourceHandler>(this));
        }

        public event NmeaEventHandler<byte[]> Received;

        public event NmeaEventHandler<byte[]> Sent;

        public string Name { get; private set; }

        public virtual SourceHandlerStatus Status
        {
            get { return _status; }
            protected set { _status = value; }
        }

        public virtual bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        public bool IsRunning { get { return IsEnabled && Status == SourceHandlerStatus.Running; } }

        public bool IsPaused { get { return IsEnabled && Status == SourceHandlerStatus.Paused; } }

        public bool IsStoped { get { return !IsEnabled || Status == SourceHandlerStatus.Stopped; } }

        /// <summary>The live (not disposed) source of that name, the newest if there are several.</summary>
        public static SourceHandler GetSource(string name)
        {
            lock (_live)
            {
                _live.RemoveAll(w => { SourceHandler s; return !w.TryGetTarget(out s); });
                return _live.Select(w => { SourceHandler s; w.TryGetTarget(out s); return s; })
                    .LastOrDefault(s => s != null && s.Name == name);
            }
        }

        public void Start()
        {
            lock (_stateLock)
            {
                if (Status == SourceHandlerStatus.Paused)
                {
                    Pause();
                    return;
                }
                if (Status != SourceHandlerStatus.Stopped || !IsEnabled) return;

                Status = SourceHandlerStatus.Running;
                try
                {
                    if (!StartImpl()) Status = SourceHandlerStatus.Stopped;
                }
                catch
                {
                    Status = SourceHandlerStatus.Stopped;
                    throw;
                }
            }
        }

        /// <summary>Pauses a running source and resumes a paused one.</summary>
        public void Pause()
        {
            lock (_stateLock)
            {
                var old = Status;
                if (old == SourceHandlerStatus.Stopped) return;
                Status = old == SourceHandlerStatus.Running ? SourceHandlerStatus.Paused : SourceHandlerStatus.Running;
                if (!PauseImpl()) Status = old;
            }
        }

        public void Stop()
        {
            lock (_stateLock)
            {
                StopImpl();
                Status = SourceHandlerStatus.Stopped;
            }
        }

        /// <summary>Writes the bytes to the device; this base only reports them as sent.</summary>
        public virtual void Write(byte[] data)
        {
            OnSent(data);
        }

        protected virtual bool StartImpl() { return true; }

        protected virtual bool PauseImpl() { return true; }

        protected virtual void StopImpl() { }

        protected virtual void Disposing() { }

        /// <summary>Delivers received bytes to the listeners while the source runs.</summary>
        protected void OnReceived(byte[] data)
        {
            var handler = Received;
            if (handler != null && IsRunning) handler(this, data);
        }

        protected void OnSent(byte[] data)
        {
            var handler = Sent;
            if (handler != null) handler(this, data);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            Disposing();
            lock (_live) _live.RemoveAll(w => { SourceHandler s; return !w.TryGetTarget(out s) || s == this; });
        }
    }
}
