/*
 * Moves records from a producer queue into a rolling file in temporary storage, either as one zip
 * entry or as raw appended text, on a background worker. Each worker run lasts up to TimeLoop
 * seconds, and its completion handler then calls Restart again. Restart rotates the current file
 * to a ".0" file, so the temporary folder keeps the current file and one previous generation.
 * Backup stops the worker and joins both generations, oldest first, into a time-stamped file in
 * permanent storage or, failing that, local application data, and then restarts. _locker guards
 * the settings, the worker swap, Backup and Restart, while Record may add to the queue from any
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using Ionic.Zlib;
using NLog;
using WELNEVEL.SystemEx;
using GisCore.Utils;

namespace GpsPlugin
{
    internal class BlackBoxRecorder : Disposable
    {
        public enum OutputType 
        {
            Zip,
            Raw
        }

        /// <summary>
        /// In seconds. The TimeLoop setter raises any smaller value to this one, so a rolling file
        /// covers at least an hour unless the worker is stopped earlier.
        /// </summary>
        public const int MINIMUM_TIME_LOOP = 3600;
        public const string FILENAME = "nmea-blackbox.zip";
        /// <summary>
        /// Default number of seconds WriteRecords waits after a record arrives, so later records
        /// get written in the same burst.
        /// </summary>
        public const int DEFAULT_WRITEBACK = 10;

        public static readonly string DEFAULT_TEMPORARY_STORAGE = "C:/data/BlackBox/Temporary";
        public static readonly string DEFAULT_PERMANENT_STORAGE = "C:/data/BlackBox/Permanent";

        private static Logger Logger = LogManager.GetCurrentClassLogger();

        protected ThreadWorker _worker;

        /// <summary>
        /// Monitor locks are reentrant, so setters that hold this lock can still call Restart, Stop
        /// and Backup, which take it again.
        /// </summary>
        private volatile object _locker = new object();

        /// <summary>
        /// Unbounded FIFO queue. Record adds to it and WriteRecords takes from it. Records added
        /// while no worker runs stay queued until the next worker drains them.
        /// </summary>
        private BlockingCollection<BlackBoxRecord> _queue = new BlockingCollection<BlackBoxRecord>(new ConcurrentQueue<BlackBoxRecord>());

        // Set by the constructor through the setters, which create the folders.
        private string _temporaryStorage;
        private string _permanentStorage;
        private string _fileName = FILENAME;
        private int _timeLoop = MINIMUM_TIME_LOOP;
        private OutputType _target = OutputType.Zip;

        /// <summary>
        /// A change restarts the worker, so the next rolling file is written in the new format.
        /// </summary>
        public OutputType Target
        {
            get { return _target; }
            set
            {
                if (_target != value)
                {
                    lock (_locker)
                    {
                        _target = value;

                        if (IsRunning)
                        {
                            Restart();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: setting 60 stores 3600. Backup sets int.MaxValue when both copies fail, and
        /// Restart reads that value as a signal to skip file rotation.
        /// </summary>
        public int TimeLoop
        {
            get { return _timeLoop; }
            set
            {
                if (_timeLoop != value)
                {
                    _timeLoop = value < BlackBoxRecorder.MINIMUM_TIME_LOOP ? BlackBoxRecorder.MINIMUM_TIME_LOOP : value;
                }
            }
        }

        /// <summary>
        /// Seconds to sleep after the first record of a burst. A value of zero or less disables the
        /// sleep.
        /// </summary>
        public int Writeback { get; set; }

        /// <summary>
        /// HasWriteAccess creates the folder and throws if the folder can't be written, so the old
        /// value stays. There is no restart, since only Backup reads this path.
        /// </summary>
        public string PermanentStorage
        {
            get { return _permanentStorage; }
            set 
            {
                if (_permanentStorage != value)
                {
                    HasWriteAccess(value);

                    lock (_locker)
                    {
                        _permanentStorage = value;
                    }
                }
            }
        }

        /// <summary>
        /// Restarts the worker when running, because the rolling files live in this folder.
        /// </summary>
        public string TemporaryStorage
        {
            get { return _temporaryStorage; }
            set 
                {
                    if (_temporaryStorage != value)
                    {
                        HasWriteAccess(value);

                        lock (_locker)
                        {
                            _temporaryStorage = value;

                            if (IsRunning)
                            {
                                Restart();
                            }
                        }
                    }
                }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (_fileName != value)
                {
                    lock (_locker)
                    {
                        _fileName = value;

                        if (IsRunning)
                        {
                            Restart();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Name of the previous generation, e.g. "nmea-blackbox.zip.0".
        /// </summary>
        public string FileName0 
        {
            get { return FileName + ".0"; }
        }

        public string FullName
        {
            get { return Path.Combine(TemporaryStorage, FileName); }
        }

        public string FullName0
        {
            get { return Path.Combine(TemporaryStorage, FileName0); }
        }

        public bool IsRunning
        {
            get { return _worker != null && _worker.IsBusy; }
        }

        /// <summary>
        /// Writeback and both storage folders are set, and the folders are created and checked,
        /// before Restart builds FullName from TemporaryStorage.
        /// </summary>
        public BlackBoxRecorder()
        {
            // DotNetZip needs the IBM437 code page, which .NET has only from this provider.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Writeback = BlackBoxRecorder.DEFAULT_WRITEBACK;
            PermanentStorage = BlackBoxRecorder.DEFAULT_PERMANENT_STORAGE;
            TemporaryStorage = BlackBoxRecorder.DEFAULT_TEMPORARY_STORAGE;

            Restart();
        }


        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as ThreadWorker;

            if (worker == null)
                return;

            while (!worker.CancellationPending)
            {   
                Thread.Sleep((int)(new Random().NextDouble() * 1000 * 120));
                Backup();
            } 
        }

        /// <summary>
        /// Errors from Stop are logged, not thrown, so disposing never fails because of the worker.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                Stop();
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Returns at once. The record is stamped with the time it is queued, not the time it is
        /// written.
        /// </summary>
        public void Record(string source, byte[] data)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (data == null) throw new ArgumentNullException("data");

            _queue.Add(new BlackBoxRecord(source, data));
        }

        /// <summary>
        /// Stops the worker first so its file stream is closed and the current file is complete
        /// before it is copied. The backup name is a UTC "yyyyMMdd-HHmmss_" prefix followed by
        /// FileName.
        /// </summary>
        public string Backup()
        {          
            Logger.Debug("started");

            lock (_locker)
            {
                Stop();

                string fullName = null;
                var fileName = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "_" + FileName;

                try
                {
                    try
                    {
                        fullName = Path.Combine(PermanentStorage, fileName);
                        CopyToPermanentStorage(fullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException(ex.Message, ex);

                        try
                        {
                            // DoNotVerify returns the path even when the folder doesn't exist, and
                            // CopyToPermanentStorage creates that folder.
                            fullName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), fileName);
                            CopyToPermanentStorage(fullName);
                        }
                        catch (Exception ex2)
                        {
                            fullName = null;
                            Logger.ErrorException(ex2.Message, ex2);

                            // Both copies failed. int.MaxValue makes the Restart in finally skip
                            // rotation, and the new worker then never ends by time. The exception
                            // is rethrown to the caller.
                            TimeLoop = int.MaxValue;

                            throw;
                        }
                    }

                    return fullName;
                }
                finally
                {
                    // Runs whether the backup succeeded or threw, so recording resumes. Rotation
                    // here moves the file just copied to ".0".
                    Restart();
                }
            }            
        }

        /// <summary>
        /// Rotation example: a non-empty current file with an existing ".0" first renames ".0" to
        /// ".0.delete.me", then renames the current file to ".0", and finally deletes the
        /// ".delete.me" file. An empty current file is just deleted, and ".0" is kept. If a rename
        /// or delete throws, noUse stays true and no worker starts until the next Restart.
        /// </summary>
        public void Restart()
        {
            Logger.Debug("started");

            lock (_locker)
            {
                Stop();

                bool noUse = false;
                if (TimeLoop != int.MaxValue)
                {
                    var fullNameDel = FullName0 + ".delete.me";

                    try
                    {
                        if (File.Exists(FullName))
                        {
                            var fi = new FileInfo(FullName);
                            if (fi.Length == 0)
                            {
                                File.Delete(FullName);
                            }
                            else
                            {
                                if (File.Exists(FullName0))
                                {
                                    File.Move(FullName0, fullNameDel);
                                }
                                File.Move(FullName, FullName0);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(string.Format("Trouble to delete old BlackBox file ==> {0}", ex.Message));
                        noUse = true;
                    }
                    finally
                    {
                        try
                        {
                            File.Delete(fullNameDel);
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug(string.Format("Trouble to delete old BlackBox file '{0}' ==> {1}", fullNameDel, ex.Message));
                        }
                    }
                }

                if (!noUse)
                {
                    _worker = new ThreadWorker();
                    _worker.DoWork += _worker_DoWork;
                    _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
                    // The worker gets the path when it starts, so a later FileName change reaches
                    // it only through Restart.
                    _worker.RunWorkerAsync(FullName);
                }
            }

            Logger.Debug("ended");
        }

        /// <summary>
        /// The outer null check skips the lock when nothing runs, and the check inside the lock
        /// handles a concurrent stop. Clearing _worker before Abort makes IsRunning false at once.
        /// </summary>
        public void Stop()
        {
            Logger.Debug("started");

            if (_worker != null)
            {
                lock (_locker)
                {
                    var worker = _worker;
                    if (worker != null)
                    {
                        _worker = null;
                        worker.Abort();
                    }
                }
            }

            Logger.Debug("ended");
        }


        /// <summary>
        /// Cuts the name at the last dot, e.g. "x.zip.0" gives "x.zip". A name with no dot makes
        /// LastIndexOf return -1, and Substring then throws.
        /// </summary>
        private string GetNameWithoutExtension(FileInfo fi)
        {
            return fi.Name.Substring(0, fi.Name.LastIndexOf('.'));
        }

        /// <summary>
        /// Appends the ".0" generation before the current file, so records stay in time order. In
        /// Zip mode the content of every entry in both archives is extracted into one entry of the
        /// new archive. An archive that can't be read is logged and skipped. In Raw mode the files
        /// are joined byte for byte, and errors propagate to Backup.
        /// </summary>
        private void CopyToPermanentStorage(string backupFullPath)
        {
            Logger.Debug("started");

            var backupFile = new FileInfo(backupFullPath);
            if (!System.IO.Directory.Exists(backupFile.Directory.FullName))
            {
                System.IO.Directory.CreateDirectory(backupFile.Directory.FullName);
            }

            switch (Target)
            {
                case OutputType.Zip:
                    using (var zipStream = new ZipOutputStream(backupFullPath))
                    {
                        zipStream.CompressionLevel = CompressionLevel.BestCompression;
                        // The entry is named after the backup file without its last extension.
                        zipStream.PutNextEntry(GetNameWithoutExtension(backupFile));

                        if (File.Exists(FullName0))
                        {
                            try
                            {
                                using (var fs = new ZipFile(FullName0))
                                {                               
                                    foreach (var e in fs)
                                    {
                                        e.Extract(zipStream);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WarnException(ex.Message, ex);
                            }
                        }

                        if (File.Exists(FullName))
                        {
                            try
                            {
                                using (var fs = new ZipFile(FullName))
                                {
                                    foreach (var e in fs)
                                    {
                                        e.Extract(zipStream);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WarnException(ex.Message, ex);
                            }
                        }
                    }
                    break;

                case OutputType.Raw:

                    using (var backupStream = new FileStream(backupFullPath, FileMode.Create))
                    {
                        if (File.Exists(FullName0))
                        {
                            using (var fs = new FileStream(FullName0, FileMode.Open))
                            {
                                fs.CopyTo(backupStream);
                            }
                        }

                        if (File.Exists(FullName))
                        {
                            using (var fs = new FileStream(FullName, FileMode.Open))
                            {
                                fs.CopyTo(backupStream);
                            }
                        }
                    }
                    break;

                default:
                    throw new Exception(string.Format("Target type '{0}' is not supported.", Target));
            }

            Logger.Debug("ended");
        }

        /// <summary>
        /// Checks access by creating a uniquely named empty file and deleting it again, creating
        /// the folder first if needed. It returns false only when throwException is false. The
        /// setters use the default, so they get an exception instead.
        /// </summary>
        private bool HasWriteAccess(string directory, bool throwException = true)
        {
            Logger.Debug("started");

            var dir = new DirectoryInfo(directory);

            try
            {
                if (!Directory.Exists(dir.FullName))
                {
                    Directory.CreateDirectory(dir.FullName);
                }

                var fullName = Path.Combine(directory, Guid.NewGuid().ToString());

                try
                {
                    using (var fs = File.OpenWrite(fullName)) { }
                }
                finally
                {
                    File.Delete(fullName);
                }
            }
            catch (Exception ex)
            {
                if (throwException) throw new Exception(string.Format("Process can't write into the directory: '{0}'", directory), ex);

                return false;
            }

            return true;
        }

        private int ToMilliseconds(int value) { return value * 1000; }

        /// <summary>
        /// Loops until the worker is cancelled or TimeLoop seconds have passed since the start.
        /// TryTake waits at most one second, so the time check runs at least once a second while
        /// the queue is idle. Example: with Writeback 10, a record arriving at t=0 is held for 10
        /// s, and then it and every record queued meanwhile are written in one burst.
        /// </summary>
        private void WriteRecords(ThreadWorker worker, Stream stream)
        {
            Logger.Debug("started");

            var timeStart = DateTime.Now;

            BlackBoxRecord item;
            while (!worker.CancellationPending && TimeLoop > (DateTime.Now - timeStart).TotalSeconds)
            {
                if (!_queue.TryTake(out item, 1000))
                    continue;

                if (Writeback > 0)
                {
                    Thread.Sleep(ToMilliseconds(Writeback));
                }

                do
                {
                    stream.Write(item.ToString());
                }
                while (_queue.TryTake(out item));
            }

            Logger.Debug("ended");
        }

        /// <summary>
        /// When the run is not cancelled, for example because TimeLoop expired, Restart runs on a
        /// separate task. That rotates the file and starts a new worker outside this handler.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Logger.Debug("Start");

            if (!e.Cancelled)
            {
                Task.Factory.StartNew(() => {
                    Restart();
                });
            }

            Logger.Debug("Finished");
        }

        /// <summary>
        /// Zip mode creates a new archive with one entry named after the file. Raw mode appends to
        /// any existing file. The using blocks close the stream even when the thread is aborted by
        /// Stop.
        /// </summary>
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Debug("Start");

            var worker = sender as ThreadWorker;
            if (worker == null)
            {
                Logger.Fatal("Method has been called unexpectally");
                return;
            }

            try
            {
                string fileName = (string)e.Argument;

                var name = GetNameWithoutExtension(new FileInfo(fileName));

                switch (Target)
                {
                    case OutputType.Zip:

                        using (var zipStream = new ZipOutputStream(fileName))
                        {
                            zipStream.CompressionLevel = CompressionLevel.BestCompression;
                            zipStream.PutNextEntry(name);
                            WriteRecords(worker, zipStream);
                        }
                        break;

                    case OutputType.Raw:

                        using (var fileStream = new FileStream(fileName, FileMode.Append))
                        {
                            WriteRecords(worker, fileStream);
                        }
                        break;

                    default:
                        throw new Exception(string.Format("Target type '{0}' is not supported.", Target));
                }
            }
            catch (ThreadAbortException)
            {
                Logger.Debug("Abord has been accepted");
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex.Message, ex);
            }

            Logger.Debug("Finished");
        }
    }
}
