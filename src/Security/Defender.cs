/*
 * Checks a product key with License.Permit and returns true when it passes. When it fails, it logs
 * a connect lock, passes CheckTrial and the given action to ThreadUtils.Invoke, and returns false.
 */
using TORDAFEN.NET.LINQ;
using TORDAFEN.NET.Logging;
using System;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.Concurrent;

namespace TORDAFEN.NET.Security {
    public static class Defender {
        private static Logger logger = Logger.GetLogger();
        public static bool IsLicensed(Action method, string productKey) {
            if (License.Permit(productKey)) {
                return true;
            } else {
                logger.F("CONNECT LOCK: 60 Minute");
                ThreadUtils.Invoke(CheckTrial, method);
                return false;
            }
        }
        /// <summary>
        /// Waits 3600000 ms, which is the 60 minutes in the log text, and then invokes the action
        /// once. After that it loops on 10-second waits and never returns.
        /// </summary>
        private static void CheckTrial(Action method) {
            LockUtils.Wait(3600000);
            DelegateUtils.Invoke(method);
            while (true) {
                LockUtils.Wait(10000);
            }
        }
    }
}
