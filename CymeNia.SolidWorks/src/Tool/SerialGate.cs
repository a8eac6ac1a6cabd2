/*
 * Serializes SolidWorks automation across processes with one named system mutex. Acquire waits up
 * to the given number of seconds and treats an abandoned mutex as acquired; on a timeout it
 * disposes the handle and throws TimeoutException. Dispose releases ownership once and then closes
 * the handle.
 */
using System;
using System.Threading;

namespace CymeNia.SolidWorks.Tool
{
    internal sealed class SerialGate : IDisposable
    {
        private readonly Mutex mutex;
        /// <summary>
        /// Cleared on release, so a second Dispose only closes the handle.
        /// </summary>
        private bool acquired;
        private SerialGate(Mutex mutex, bool acquired) { this.mutex = mutex; this.acquired = acquired; }

        public static SerialGate Acquire(int timeoutSeconds)
        {
            var mutex = new Mutex(false, "tellezo.SolidWorks.Skill.SerialGate");
            bool acquired;
            try
            {
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(timeoutSeconds));
            }
            catch (AbandonedMutexException)
            {
                // Another process ended while holding the lock; ownership still transfers.
                acquired = true;
            }
            if (!acquired)
            {
                mutex.Dispose();
                throw new TimeoutException("Timed out waiting for the SolidWorks automation mutex.");
            }
            return new SerialGate(mutex, true);
        }

        /// <summary>
        /// A Mutex is owned by a thread, so Dispose must run on the thread that acquired it for
        /// ReleaseMutex to succeed.
        /// </summary>
        public void Dispose()
        {
            if (acquired) { mutex.ReleaseMutex(); acquired = false; }
            mutex.Dispose();
        }
    }
}
