using System;
using System.Threading;

namespace Sellevan.LicencingServer.Client
{
    /// <summary>
    /// Raises CheckNow once a day while started.
    /// </summary>
    public class LicenceDailyCheck : IDisposable
    {
        private static readonly TimeSpan Period = TimeSpan.FromDays(1);
        private readonly object _gate = new object();
        private Timer _timer;

        public event EventHandler CheckNow;

        /// <summary>The first check comes a day after the start; a running check keeps its one timer.</summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => CheckNow?.Invoke(this, EventArgs.Empty), null, Period, Period);
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
