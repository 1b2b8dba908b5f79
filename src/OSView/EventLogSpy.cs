/*
 * Watches Windows event logs by name, opening each log once, and forwards each newly written entry
 * to the OnEntryWritten subscribers. A handler must be attached before Watch is called, and Close
 * releases every opened log.
 */
using TORDAFEN.NET.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TORDAFEN.NET.OSView
{
    [Serializable]
    public class EventLogSpy
    {
        List<EventLog> logs = new List<EventLog>();
        public event Action<EventLog, EventLogEntry> OnEntryWritten;

        public enum LogType
        {
            Application, System, Security, Setup
        }

        public void Watch(LogType e)
        {
            Assert.NotNull(OnEntryWritten, "OnEventWritten event not set");

            // Logs are matched by name, so watching the same type twice opens nothing new.
            if (!logs.Select(x => x.Log).Contains(e.ToString()))
            {
                EventLog eventLog = new EventLog()
                {
                    Log = e.ToString()
                };

                eventLog.EntryWritten += new EntryWrittenEventHandler(app_EntryWritten);
                // EntryWritten fires only once raising events is enabled.
                eventLog.EnableRaisingEvents = true;

                logs.Add(eventLog);
            }
        }

        public void Close()
        {
            logs.ForEach(x => x.Close());
            logs.Clear();
        }

        void app_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // The sender cast tells subscribers which log wrote the entry.
            DelegateUtils.Invoke(OnEntryWritten, sender as EventLog, e.Entry);
        }

        // https://msdn.microsoft.com/en-us/library/system.diagnostics.eventlogentrytype(v=vs.110).aspx
        // Warning, other type is not implemented..
        public bool WarnOrError(EventLogEntry entry)
        {
            // Entries of any other type, such as Information, give false.
            return entry.EntryType.Equals(EventLogEntryType.Error) || 
                   entry.EntryType.Equals(EventLogEntryType.Warning);
        }
    }
}
