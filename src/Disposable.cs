/*
 * Base for IDisposable types: subclasses implement Dispose(bool), which gets true from Dispose()
 * and false from the finalizer, and is skipped once the object is marked disposed.
 */
using System;

namespace GpsPlugin
{
    public abstract class Disposable : IDisposable
    {
        bool disposed = false;

        protected abstract void Dispose(bool disposing);

        ~Disposable()
        {
            DisposeImpl(false);
        }

        public void Dispose()
        {
            DisposeImpl(true);
            System.GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get { return disposed; } }

        void DisposeImpl(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    Dispose(disposing);
                }
            }
            finally
            {
                // Set in finally, so a Dispose(bool) that throws is still not run again.
                disposed = true;
            }
        }
    }
}
