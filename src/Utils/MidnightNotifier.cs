using Microsoft.Win32;
using System;
using System.Timers;

namespace TORDAFEN.NET.Utils {
    /// <summary>
    /// A simple timer that raises an event at midnight.
    /// </summary>
    public static class MidnightNotifier {
        /// <summary>
        /// The timer that elapses when midnight is reached.
        /// </summary>
        static readonly Timer timer;

        /// <summary>
        /// Initializes the MidnightNotifier class.
        /// Creates a timer that fires once at next midnight, then schedules itself.
        /// </summary>
        static MidnightNotifier() {
            // set timer interval to the time left until next midnight
            timer = new Timer(GetSleepTime());
            // System.Timers.Timer repeats by default, so one timer serves every day with a fresh
            // interval. Handlers run on a thread pool thread.
            timer.Elapsed += (_, __) => {
                // when the timer has elapsed (time is midnight),
                // signal that the day has changed and reschedule
                OnDayChanged();
                timer.Interval = GetSleepTime();
            };
            // The static constructor runs on first use of the class, such as subscribing to
            // DayChanged, so nothing fires before that.
            timer.Start();
            // handle system time changes
            SystemEvents.TimeChanged += OnSystemTimeChanged;
        }

        /// <summary>
        /// Returns the time until tomorrow.
        /// </summary>
        static double GetSleepTime() {
            // Get next midnight, and sleep until then.
            DateTime nextMidnight = DateTime.Today.AddDays(1);
            double sleepTime = (nextMidnight - DateTime.Now).TotalMilliseconds;
            return sleepTime;
        }

        static void OnDayChanged() {
            // The local copy keeps a concurrent unsubscribe from nulling the delegate between the
            // check and the call. Sender and args are both null.
            var dc = DayChanged;
            if ( null != dc ) dc(null, null);
        }

        /// <summary>
        /// Reschedules the timer when the system time is changed.
        /// </summary>
        static void OnSystemTimeChanged(object sender, EventArgs e) {
            // reschedule the timer
            timer.Interval = GetSleepTime();
        }
        /// <summary>
        /// Signals that the day has changed.
        /// </summary>
        public static event EventHandler<EventArgs> DayChanged;
    }
}
