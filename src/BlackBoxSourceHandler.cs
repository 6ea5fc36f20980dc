/*
 * Plays back a recorded text file line by line, parsing each line into a BlackBoxRecord on a
 * low-priority worker. The worker sleeps for the recorded gap between consecutive records, scaled
 * by SpeedFactor, and feeds each record's data into a virtual source registered with the caster
 * under "BlackBox-" plus the record's source. Progress both reports the read position as a
 * fraction of the file length and, when set from outside, makes the worker seek. At end of file
 * the worker wraps to the start, so playback loops until it is stopped. Stopping aborts the worker
 * and removes every virtual source from the caster.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using GisCore.Extensions.StreamExtensions;
using GnssTool.NMEA;
using GnssTool.NMEA.Sources;
using NLog;
using WELNEVEL.SystemEx;
using GisCore.Utils;


namespace GpsPlugin
{
    internal class BlackBoxSourceHandler : SourceHandler
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Guards FileName changes and the worker swap. _pauseLocker is used only for the pause
        /// Wait and Pulse.
        /// </summary>
        private volatile object _locker = new object();
        private volatile object _pauseLocker = new object();

        private bool _isRunning;
        private string _fileName;
        private double _lastProgress;
        private ThreadWorker _worker;
        private ConcurrentDictionary<string, VirtualSourceHandler> _sources = new ConcurrentDictionary<string, VirtualSourceHandler>();

        private NmeaCaster _caster;

        /// <summary>
        /// Stops playback before switching, so a running worker never continues on a different
        /// file. The new file is read on the next start.
        /// </summary>
        public virtual string FileName 
        {
            get { return _fileName; }
            set
            {
                lock (_locker)
                {
                    if (_fileName != value)
                    {
                        Stop();
                        _fileName = value;
                    }
                }
            }
        }

        public virtual int SpeedFactor { get; set; }
        /// <summary>
        /// Fraction from 0 to 1. A value written from outside differs from _lastProgress, and the
        /// worker then seeks to it.
        /// </summary>
        public virtual double Progress { get;  set; }

        public BlackBoxSourceHandler(NmeaCaster caster)
        {
            this._caster = caster;
        }

        public BlackBoxSourceHandler(string name, NmeaCaster caster) : base(name)
        {
            this._caster = caster;
        }

        protected override void Disposing()
        {
            try
            {
                Stop();
            }
            catch (Exception ex)
            {
                logger.ErrorException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Wakes a worker that is waiting on _pauseLocker right away, so it rechecks Status without
        /// waiting for its 2 s timeout.
        /// </summary>
        protected override bool PauseImpl()
        {
            lock (_pauseLocker)
            {
                Monitor.Pulse(_pauseLocker);
            }

            return true;
        }
        /// <summary>
        /// The worker takes no argument, because it reads FileName itself.
        /// </summary>
        protected override bool StartImpl()
        {
            lock (_locker)
            {
                _worker = new ThreadWorker( ThreadPriority.Lowest );
                _worker.DoWork += _worker_DoWork;
                _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
                _worker.RunWorkerAsync( null );
            }

            return true;
        }
        /// <summary>
        /// Deletes all virtual sources, so the caster no longer lists them after playback stops.
        /// </summary>
        protected override void StopImpl()
        {
            lock (_locker)
            {
                var worker = _worker;
                _worker = null;

                if (worker != null)
                {                    
                    worker.Abort();
                }

                DeleteAllSources();
            }
        }

        /// <summary>
        /// Creates one virtual source per name when it is first used, adds it to the caster and
        /// starts it. If another thread adds the same name between TryGetValue and TryAdd, this
        /// call returns null.
        /// </summary>
        private VirtualSourceHandler GetSource(string name)
        {
            VirtualSourceHandler temp;

            if (!_sources.TryGetValue(name, out temp))
            {
                temp = new VirtualSourceHandlerNPC(name);
                if (_sources.TryAdd(name, temp))
                {
                    _caster.AddSource(temp);
                    temp.Start();
                }
                else
                {
                    temp = null;
                }
            }

            return temp;
        }
        /// <summary>
        /// Removes the source from the dictionary first, then from the caster, and then disposes
        /// it.
        /// </summary>
        private void DeleteSource(string name)
        {
            VirtualSourceHandler source;
            _sources.TryRemove(name, out source);
            if (source != null)
            {
                _caster.RemoveSource(source);
                source.Dispose();           
            }
        }
        private void DeleteAllSources()
        {
            // Copies the keys to an array, so DeleteSource can remove entries while the loop runs.
            foreach (var item in _sources.Keys.ToArray())
            {
                DeleteSource(item);
            }
        }

        /// <summary>
        /// Runs when the worker ends for any reason, including an empty file or an abort.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Status = SourceHandlerStatus.Stopped;    
        }

        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            logger.Debug("Worker started: " + Thread.CurrentThread.GetHashCode());

            try
            {
                var worker = sender as ThreadWorker;

                // FileShare.ReadWrite lets the file open while another writer still holds it.
                using (var fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fileStream.Length == 0)
                    {
                        logger.Warn("BlackBox's file is empty.");
                        return;
                    }

                    _lastProgress = 0;
                    Progress = _lastProgress;
                    
                    BlackBoxRecord current = null;
                    BlackBoxRecord previous = null;

                    string recordStr = null;

                    while (!worker.CancellationPending)
                    {
                        // While paused, no record is consumed. The worker waits up to 2 s or until
                        // PauseImpl pulses, then checks again.
                        if (Status == SourceHandlerStatus.Paused)
                        {
                            lock (_pauseLocker) { Monitor.Wait(_pauseLocker, 2000); }
                            continue;
                        }

                        try
                        {
                            // Example: Progress 0.5 on a 1000-byte file seeks to byte 500.
                            // ReadLine then drops the partial line there, and clearing current
                            // keeps the jump out of the delay calculation.
                            if (_lastProgress != Progress)
                            {
                                fileStream.Position = (long)(Progress * fileStream.Length);
                                current = null;
                                fileStream.ReadLine();
                            }

                            // Wrapping to the start makes playback loop. The first gap after a
                            // wrap is usually negative, so no sleep follows.
                            if (fileStream.Position == fileStream.Length)
                            {
                                fileStream.Position = 0;
                            }

                            recordStr = fileStream.ReadLine();

                            _lastProgress = (double)fileStream.Position / fileStream.Length;
                            Progress = _lastProgress;

                            previous = current;
                            current = BlackBoxRecord.Parse(recordStr);

                            if (previous != null && current != null)
                            {
                                var delay = (int)(current.Time - previous.Time).TotalMilliseconds;

                                // Example with a 100 ms recorded gap: SpeedFactor 0 gives 100, 1
                                // gives 200, -1 gives 50 and -3 gives 25. Positive values slow
                                // playback and negative values speed it up.
                                if (SpeedFactor < 0)
                                {
                                    delay /= -(SpeedFactor - 1);
                                }
                                else
                                {
                                    delay *= (SpeedFactor + 1);
                                }

                                if (delay > 0) Thread.Sleep(delay);
                            }

                            var source = GetSource("BlackBox-" + current.Source);

                            // Output records are written to the virtual source and raised as sent.
                            // Input records are fed as read and raised as received.
                            if (current != null && current.IsOutput)
                            {
                                source.Write(current.Data);
                                OnSent(current.Data);
                            }
                            else
                            {
                                source.Read(current.Data);
                                OnReceived(current.Data);
                            }
                        }
                        catch (ThreadAbortException) { throw; }
                        catch (Exception ex)
                        {
                            logger.ErrorException(ex.Message, ex);
                        }
                    }
                }
            }
            catch (ThreadAbortException) 
            {
                logger.Info("Abort signal has been received.");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex.Message);
                logger.TraceException(ex.Message, ex);
            }            
            finally
            {
                logger.Warn("Worker finished: " + Thread.CurrentThread.GetHashCode());
            }
        }
    }
}
