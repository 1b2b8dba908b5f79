/*
 * Raises HourChanged daily at 01:00 local time through a timer that is re-aimed after each firing
 * and after any system clock change.
 */
using System;
using System.Timers;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace TORDAFEN.NET.Utils
{
    public static class FixTimeNotifier
    {
        private static readonly Timer timer;

        public static event EventHandler<EventArgs> HourChanged;

        static FixTimeNotifier()
        {
            timer = new Timer(GetFixTime());
            timer.Elapsed += (s, e) =>
                {
                    OnHourChanged();
                    // Setting Interval restarts the countdown, so the next tick lands on the
                    // following 01:00.
                    timer.Interval = GetFixTime();
                };
            timer.Start();
            SystemEvents.TimeChanged += OnSystemTimeChanged;
        }
        private static double GetFixTime()
        {
            // The target is 01:00 today; at 14:00 that is already past, so it moves to 01:00
            // tomorrow, giving 39,600,000 ms.
            var tomorrowMorning = DateTime.Today.AddHours(1);
            if (tomorrowMorning <= DateTime.Now)
            {
                tomorrowMorning = tomorrowMorning.AddDays(1);
            }
            var deltaTime = (tomorrowMorning - DateTime.Now).TotalMilliseconds;
            return deltaTime;
        }

        private static void OnHourChanged()
        {
            // The local copy keeps a concurrent unsubscribe from nulling the delegate between the
            // check and the call.
            var handler = HourChanged;
            if (handler != null)
            {
                handler(null, null);
            }
        }

        private static void OnSystemTimeChanged(object sender, EventArgs e)
        {
            timer.Interval = GetFixTime();
        }
    }
}
