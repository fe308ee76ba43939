/*
 * Polls a file on a one-shot 500 ms timer and hands each complete, non-empty line written since
 * the last read to the callback as a LogData. Start sets the read position to the file's current
 * length. Each tick reads to the end, moves the position only past the last '\n', then rearms the
 * timer. The lock on _file keeps a tick and Stop apart.
 */
using System;
using System.IO;
using System.Threading;
using EWatch.Models;
using EWatch.Utils;
using log4net;

namespace EWatch.Watchers
{
    /// <summary>
    /// Hands on each line appended to a file since the watch started.
    /// </summary>
    public class FileWatcher
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FileWatcher));
        /// <summary>
        /// Milliseconds, used as both the first delay and each rearm delay; the timer never repeats
        /// on its own, so ticks cannot overlap.
        /// </summary>
        private const int Interval = 500;
        private readonly string _name;
        private readonly FileAndEncoding _file;
        private readonly Action<LogData> _onLog;
        private Timer _timer;
        /// <summary>
        /// Byte offset just past the last complete line handed on.
        /// </summary>
        private long _position;

        /// <param name="name">file path, optionally prefixed with a code page such as [932]</param>
        public FileWatcher(string name, Action<LogData> onLog)
        {
            _name = name;
            _file = FileAndEncoding.Parse(name);
            _onLog = onLog;
        }

        public void Start()
        {
            // A missing file starts at 0, so a file created later is read from its first byte.
            _position = File.Exists(_file.File) ? new FileInfo(_file.File).Length : 0;
            _timer = new Timer(Read, null, Interval, Timeout.Infinite);
        }

        public void Stop()
        {
            lock (_file)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void Read(object state)
        {
            lock (_file)
            {
                // A tick that was already waiting on the lock when Stop ran sees null here and
                // ends without rearming.
                if (_timer == null)
                {
                    return;
                }
                try
                {
                    ReadAppended();
                }
                catch (Exception e)
                {
                    // The position may have advanced before the failure, so lines already counted
                    // are not handed on again.
                    log.Warn("cannot read " + _file.File, e);
                }
                _timer.Change(Interval, Timeout.Infinite);
            }
        }

        private void ReadAppended()
        {
            if (!File.Exists(_file.File))
            {
                return;
            }
            // Sharing ReadWrite and Delete lets the writer keep appending and the file be removed
            // or replaced while it is open.
            using (var stream = new FileStream(_file.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A shorter file counts as new and is read from the start: position 1200, length
                // 300, so all 300 bytes are read.
                if (stream.Length < _position)
                {
                    _position = 0;
                }
                stream.Position = _position;
                byte[] bytes = new byte[stream.Length - _position];
                stream.ReadExactly(bytes);
                // Ends after the last '\n', or is 0 when there is none; for "a\nb" end is 2 and
                // "b" waits for the next tick.
                int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                _position += end;
                foreach (string line in _file.Encoding.GetString(bytes, 0, end).Split('\n'))
                {
                    // Drops the '\r' of CRLF lines; the Length check below skips blank lines and
                    // the empty piece after the final '\n'.
                    string message = line.TrimEnd('\r');
                    if (message.Length > 0)
                    {
                        _onLog(new LogData()
                        {
                            Name = _name,
                            HostName = Environment.MachineName,
                            TimeStamp = DateTime.Now,
                            Source = _file.File,
                            Message = message,
                        });
                    }
                }
            }
        }
    }
}
