/*
 * Listens on the UDP port given as the name, so a non-numeric name makes Start throw. Receive runs
 * on a background thread: it decodes each datagram as UTF-8, parses it and hands the LogData to
 * the callback. Stop closes the client, which makes the blocked Receive throw and ends the thread.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EWatch.Models;
using EWatch.Utils;
using log4net;

namespace EWatch.Watchers
{
    /// <summary>
    /// Hands on each syslog datagram received on a UDP port.
    /// </summary>
    public class SyslogWatcher
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SyslogWatcher));
        private readonly string _name;
        private readonly Action<LogData> _onLog;
        private UdpClient _udpClient;

        /// <param name="name">the UDP port to listen on</param>
        public SyslogWatcher(string name, Action<LogData> onLog)
        {
            _name = name;
            _onLog = onLog;
        }

        public void Start()
        {
            _udpClient = new UdpClient(int.Parse(_name));
            new Thread(Receive) { IsBackground = true }.Start(_udpClient);
        }

        public void Stop()
        {
            _udpClient.Close();
        }

        private void Receive(object udpClient)
        {
            var client = (UdpClient)udpClient;
            var sender = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                string text;
                try
                {
                    text = Encoding.UTF8.GetString(client.Receive(ref sender));
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    log.DebugFormat("stopped receiving on {0}: {1}", _name, e.Message);
                    return;
                }
                // The callback runs on this thread, so datagrams are handled one at a time.
                _onLog(Parse(text, sender.Address.ToString()));
            }
        }

        /// <summary>
        /// Reads the RFC 3164 header "&lt;PRI&gt;Mmm dd HH:mm:ss host message"; without it the whole text is the message.
        /// </summary>
        private LogData Parse(string text, string senderAddress)
        {
            var data = new LogData() { Name = _name, HostName = senderAddress, TimeStamp = DateTime.Now, Source = senderAddress, Message = text };
            // For example, "<34>Oct 11 22:14:15 host1 su: failed" gives PRI 34, month Oct, day 11,
            // host "host1" and message "su: failed". The " +" accepts the padded day in "Oct  1".
            Match m = Regex.Match(text, @"^<([0-9]{1,3})>([A-Za-z]{3}) +([0-9]{1,2}) ([0-9]{2}:[0-9]{2}:[0-9]{2}) (\S+) ?(.*)$", RegexOptions.Singleline);
            int month = m.Success ? Util.GetMonthFromString(m.Groups[2].Value) : 0;
            // The header is used only when the pattern matches and the month comes back above 0.
            // Otherwise no Level is set and the raw text stays the message.
            if (month > 0)
            {
                // PRI is facility × 8 + severity, so 34 % 8 gives 2, which maps to "E". Severities
                // 0 to 3 give E, 4 gives W, and 5 to 7 give I.
                int severity = int.Parse(m.Groups[1].Value) % 8;
                data.Level = severity <= 3 ? "E" : severity == 4 ? "W" : "I";
                // The header carries no year, so the current year is filled in. A date that cannot
                // exist, such as Feb 30, fails to parse and leaves the receive time in place.
                if (DateTime.TryParseExact(string.Format("{0} {1} {2}", month, m.Groups[3].Value, m.Groups[4].Value),
                    "M d HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timeStamp))
                {
                    data.TimeStamp = timeStamp;
                }
                data.HostName = m.Groups[5].Value;
                data.Message = m.Groups[6].Value;
            }
            return data;
        }
    }
}
