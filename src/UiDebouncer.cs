using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ViewR
{
    /// <summary>
    /// Runs the latest of a burst of actions on the dispatcher: at most once per throttle interval
    /// while calls keep coming, and once more after idleMs of quiet if a newer one came since. An
    /// action waits for the one before it to finish.
    /// </summary>
    public class UiDebouncer
    {
        private readonly DispatcherTimer throttleTimer;
        private readonly DispatcherTimer idleTimer;
        private Func<Task> latestAction;
        private bool isRunning;

        public UiDebouncer(Dispatcher dispatcher, int throttleMs, int idleMs)
        {
            throttleTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(throttleMs) };
            idleTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(idleMs) };
            throttleTimer.Tick += (s, e) => { throttleTimer.Stop(); RunLatest(); };
            idleTimer.Tick += (s, e) => { idleTimer.Stop(); RunLatest(); };
        }

        public void Debounce(Func<Task> action)
        {
            latestAction = action;

            idleTimer.Stop();
            idleTimer.Start();
            if (!throttleTimer.IsEnabled)
            {
                throttleTimer.Start();
            }
        }

        private async void RunLatest()
        {
            if (isRunning || latestAction == null)
            {
                return;
            }

            Func<Task> action = latestAction;
            latestAction = null;
            isRunning = true;
            try
            {
                await action();
            }
            finally
            {
                isRunning = false;
                // One that came while this ran gets its turn.
                if (latestAction != null && !idleTimer.IsEnabled)
                {
                    idleTimer.Start();
                }
            }
        }
    }
}
