using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using log4net;

namespace TORDAFEN.NET.Logging
{
    /// <summary>
    /// A log4net logger named after the class that asks for it. With no args the message is
    /// logged as is, so braces in it are not treated as format items.
    /// </summary>
    public class Logger
    {
        readonly ILog log;

        Logger(Type type) { log = LogManager.GetLogger(type); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetLogger()
        {
            return new Logger(new StackFrame(1, false).GetMethod().DeclaringType);
        }

        static string Text(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public void D(string format, params object[] args) { if (log.IsDebugEnabled) log.Debug(Text(format, args)); }
        public void I(string format, params object[] args) { if (log.IsInfoEnabled) log.Info(Text(format, args)); }
        public void W(string format, params object[] args) { if (log.IsWarnEnabled) log.Warn(Text(format, args)); }
        public void E(string format, params object[] args) { if (log.IsErrorEnabled) log.Error(Text(format, args)); }
        public void E(Exception e) { log.Error(e.Message, e); }
        public void F(string format, params object[] args) { if (log.IsFatalEnabled) log.Fatal(Text(format, args)); }
    }
}
