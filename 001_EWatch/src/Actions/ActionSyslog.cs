/*
 * Sends a log entry as one syslog-style UDP datagram to RemoteHost on port 514, with a priority
 * taken from the level and a month, day and time timestamp.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Mail;
using System.Text;
using EWatch.Models;
using EWatch.Utils;

namespace EWatch.Actions {
    public class ActionSyslog : BaseAction {
        public const string Name  = "syslog";

        public string RemoteHost { get; set; }
        #region .ctor
        public ActionSyslog() {
        }
        #endregion

		#region Public Methods
		public override bool Validate() {
			if (Util.IsNullOrEmpty(this.RemoteHost)) {
				log.Error("RemoteHost is not specified.");
				return false;
			}
			return true;
		}
        public override void Execute(LogData data) {
			// syslog message format
			// <PRI>[timestamp] [hostname] [message]
			// PRI=linux-facilityNo(default=1)(left shifted 3bit) + level
			string message = string.Format("<{0}>{1} {2} {3}",
						GetPriorityNumber(data.Level), GetTimestampString(data.TimeStamp), data.HostName, data.Message);
			log.DebugFormat("send message=[{0}]", message);
			byte[] bytes = Encoding.UTF8.GetBytes(message);
			UdpClient udpClient = new UdpClient();
			IPAddress[] ips = Dns.GetHostAddresses(this.RemoteHost);
			// The datagram goes to the first resolved IPv4 address; if there is none the method
			// throws.
			if (0 < ips.Length) {
				foreach (IPAddress ip in ips) {
					if (ip.AddressFamily == AddressFamily.InterNetwork) {
						udpClient.Send(bytes, bytes.Length, new IPEndPoint(ip, 514));
						return;
					}
				}
			}
			throw new Exception("Invalid remote address");
		}
		#endregion

		#region Private Methods
		private int GetPriorityNumber(string level) {
			int severity = 0;
			if (!Util.IsNullOrEmpty(level)) {
				switch(level[0]) {
				case 'E':
					severity = 3;
					break;
				case 'W':
					severity = 4;
					break;
				case 'I':
					severity = 6;
					break;
				}
			}
			// Facility 1 times 8 plus severity: "E" gives 11, "W" 12, "I" 14, and an empty or
			// other level 8.
			return (1 * 8) + severity;
		}
		private string GetTimestampString(DateTime? timestamp) {
			if (timestamp != null) {
				// The "##" format adds no padding, so day 5 is written "5".
				return string.Format("{0} {1} {2}",
							Util.GetMonthString(timestamp.Value.Month),
							timestamp.Value.Day.ToString("##"),
							timestamp.Value.ToString("HH:mm:ss"));
			}
			// A null timestamp renders as empty text, giving e.g. "<8> srv1 msg" with a double
			// space.
			return null;
		}
		#endregion
    }
}
