/*
 * Wraps a one-shot System.Threading.Timer that raises Elapsed once after a given number of hours.
 * Starting again disposes the pending timer, and one lock guards the timer field across start,
 * stop and IsRunning.
 */
using System;
using System.Threading;

namespace Sellevan.LicenceMicroService
{
    public class LogTimer
    {
        private readonly object timerLock = new object();
        Timer timer;


        public void StartTimer(double hours)
        {
            lock(timerLock)
            {


            // Converts hours to milliseconds: 1.5 hours gives 1.5 × 3,600,000 = 5,400,000 ms.
            double timeout = hours * 60 * 60 * 1000;

            // The lock is re-entrant on the same thread, so StopTimer can take it again here; the
            // old timer is disposed before the new one is stored.
            StopTimer();

            // A period of -1 makes the timer fire only once.
            timer = new Timer(callback: TimerCallback, null, dueTime: (int)timeout, -1);
            }
        }


        public bool IsRunning 
        { 
            get 
            {
                lock(timerLock)
                {
                        return timer != null;
                }
                
            }
        }

        public void StopTimer()
        {
                lock (timerLock)
                {
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }

                }
                
            }

        


        private void TimerCallback(Object state)
        {
            OnElapsed(EventArgs.Empty);
        }

        public event EventHandler Elapsed;
        protected virtual void OnElapsed(EventArgs e)
        {
            // Raised on a thread-pool thread, not on the thread that started the timer.
            Elapsed?.Invoke(this, e);
        }
    }
}
