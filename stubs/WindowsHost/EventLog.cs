// Stand-in for System.Diagnostics.EventLog (package System.Diagnostics.EventLog), which only reads the
// Windows event log. Here each log is a text file <temp dir>/eventlog/<log name>.log, one entry a line
// "Type<TAB>Source<TAB>EventId<TAB>Message" (e.g. "Error	MyApp	1000	Disk full"); while
// EnableRaisingEvents is true, lines appended to it raise EntryWritten.
using System.IO;
using System.Threading;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        FailureAudit = 16,
    }

    public delegate void EntryWrittenEventHandler(object sender, EntryWrittenEventArgs e);

    public class EntryWrittenEventArgs : EventArgs
    {
        public EventLogEntry Entry { get; init; }
    }

    public class EventLogEntry
    {
        public string MachineName { get; init; }
        public DateTime TimeGenerated { get; init; }
        public string Source { get; init; }
        public long InstanceId { get; init; }
        public EventLogEntryType EntryType { get; init; }
        public string Message { get; init; }
    }

    public class EventLog : IDisposable
    {
        private readonly string _path;
        private Timer _timer;
        private int _linesRead;

        public event EntryWrittenEventHandler EntryWritten;

        public EventLog(string logName)
        {
            _path = Path.Combine(Path.GetTempPath(), "eventlog", logName + ".log");
        }

        public bool EnableRaisingEvents
        {
            get { return _timer != null; }
            set
            {
                lock (_path)
                {
                    if (value && _timer == null)
                    {
                        _linesRead = CompleteLines().Length;
                        // This stub polls a text file every 200 ms, whereas the real EventLog is
                        // notified by the Windows event log.
                        _timer = new Timer(Poll, null, 200, 200);
                    }
                    else if (!value && _timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            EnableRaisingEvents = false;
        }

        private string[] CompleteLines()
        {
            if (!File.Exists(_path))
            {
                return new string[0];
            }
            using (var reader = new StreamReader(new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string[] lines = reader.ReadToEnd().Split('\n');
                return lines[..^1];
            }
        }

        private void Poll(object state)
        {
            lock (_path)
            {
                string[] lines = _timer == null ? new string[0] : CompleteLines();
                for (; _linesRead < lines.Length; _linesRead++)
                {
                    string[] fields = lines[_linesRead].TrimEnd('\r').Split('\t', 4);
                    if (fields.Length == 4 && Enum.TryParse(fields[0], true, out EventLogEntryType type) && long.TryParse(fields[2], out long id))
                    {
                        // TimeGenerated here is the moment the poll reads the line, not when the
                        // entry was written as in the real class. Lines that fail to parse raise
                        // no event.
                        EntryWritten?.Invoke(this, new EntryWrittenEventArgs
                        {
                            Entry = new EventLogEntry
                            {
                                MachineName = Environment.MachineName,
                                TimeGenerated = DateTime.Now,
                                Source = fields[1],
                                InstanceId = id,
                                EntryType = type,
                                Message = fields[3],
                            },
                        });
                    }
                }
            }
        }
    }
}
