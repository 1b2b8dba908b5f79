using System;
using System.Threading.Tasks;

namespace TORDAFEN.NET.Quartz
{
    public static class TimerUtils
    {
        /// <summary>
        /// Runs action(arg) once after ms.
        /// </summary>
        public static void Once<T>(int ms, Action<T> action, T arg)
        {
            Task.Delay(ms).ContinueWith(t => action(arg));
        }
    }
}
