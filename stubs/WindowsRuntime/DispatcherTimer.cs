// Stand-in for Windows.UI.Xaml.DispatcherTimer: ticks on a thread-pool timer every Interval until stopped.
using System;
using System.Threading;

namespace Windows.UI.Xaml
{
    public sealed class DispatcherTimer
    {
        readonly Timer timer;

        public DispatcherTimer()
        {
            // Ticks come on pool threads; Windows raises Tick on the UI thread.
            timer = new Timer(_ => Tick?.Invoke(this, null));
        }

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
