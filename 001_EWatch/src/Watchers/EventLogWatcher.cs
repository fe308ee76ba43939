/*
 * Wraps the event log of one name. Start subscribes to EntryWritten and turns event raising on;
 * each new entry is copied into a LogData and passed to the callback. Stop turns raising off and
 * disposes the log, and it needs Start to have run first.
 */
using System;
using System.Diagnostics;
using EWatch.Models;

namespace EWatch.Watchers
{
    /// <summary>
    /// Hands on each new entry of an event log.
    /// </summary>
    public class EventLogWatcher
    {
        private readonly string _name;
        private readonly Action<LogData> _onLog;
        private EventLog _eventLog;

        public EventLogWatcher(string name, Action<LogData> onLog)
        {
            _name = name;
            _onLog = onLog;
        }

        public void Start()
        {
            _eventLog = new EventLog(_name);
            _eventLog.EntryWritten += OnEntryWritten;
            _eventLog.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            _eventLog.EnableRaisingEvents = false;
            _eventLog.Dispose();
        }

        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            EventLogEntry entry = e.Entry;
            // Level is the first letter of the entry type (E, W, I, S or F). InstanceId is cast to
            // int, which keeps only its low 32 bits.
            _onLog(new LogData()
            {
                Name = _name,
                HostName = entry.MachineName,
                TimeStamp = entry.TimeGenerated,
                Source = entry.Source,
                Code = (int)entry.InstanceId,
                Level = entry.EntryType.ToString().Substring(0, 1),
                Message = entry.Message,
            });
        }
    }
}
