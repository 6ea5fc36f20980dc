// Working replacement for the WELNEVEL.SystemEx utility library: a BackgroundWorker on a thread of
// its own, which can be aborted on a runtime where Thread.Abort throws.
using System;
using System.ComponentModel;
using System.Threading;

namespace WELNEVEL.SystemEx
{
    public class ThreadWorker
    {
        private readonly ThreadPriority _priority;
        private Thread _thread;
        private volatile bool _cancellationPending;
        private volatile bool _isBusy;

        public ThreadWorker() : this(ThreadPriority.Normal) { }

        public ThreadWorker(ThreadPriority priority)
        {
            _priority = priority;
        }

        public event DoWorkEventHandler DoWork;

        public event RunWorkerCompletedEventHandler RunWorkerCompleted;

        public bool IsBusy { get { return _isBusy; } }

        public bool CancellationPending { get { return _cancellationPending; } }

        public void RunWorkerAsync(object argument)
        {
            if (_isBusy) throw new InvalidOperationException("The worker is busy.");
            _isBusy = true;
            _thread = new Thread(() => Run(argument)) { IsBackground = true, Priority = _priority };
            _thread.Start();
        }

        private void Run(object argument)
        {
            var args = new DoWorkEventArgs(argument);
            Exception error = null;
            try
            {
                var handler = DoWork;
                if (handler != null) handler(this, args);
            }
            catch (ThreadInterruptedException) { }
            catch (Exception ex)
            {
                error = ex;
            }
            _isBusy = false;
            var completed = RunWorkerCompleted;
            if (completed != null)
                completed(this, new RunWorkerCompletedEventArgs(error == null ? args.Result : null, error, _cancellationPending || args.Cancel));
        }

        /// <summary>
        /// Asks the work to end, wakes it from Sleep or Wait and returns once the thread has ended.
        /// </summary>
        public void Abort()
        {
            _cancellationPending = true;
            var thread = _thread;
            if (thread == null || thread == Thread.CurrentThread) return;
            thread.Interrupt();
            thread.Join();
        }
    }
}
