/*
 * Emails a log entry over SMTP. Configuration supplies the server as "host[:port]", protection and
 * authentication settings, and a comma-separated recipient list. Execute, serialized per instance
 * by the lock, formats body and subject, and Send hands them to a new EMailSender that is disposed
 * after each message.
 */
using System;
using System.Text;
using System.Net.Mail;
using System.Linq;
using EWatch.Models;
using EWatch.Utils;

namespace EWatch.Actions {
    public class ActionSmtp : BaseAction {
        public const string Name  = "smtp";
		private string _serverHost;
		private int _serverPort;
		private object lockObject = new object();

		public string ServerHost {
			get {
				return string.Format("{0}:{1}", _serverHost, _serverPort);
			}
			// Port defaults to 25 when omitted; "mail:587" gives 587, while an unparsable port
			// such as "mail:x" leaves 0 because TryParse writes 0 on failure.
			set {
				var parts = value.Split(':');
				this._serverHost = parts[0];
				this._serverPort = 25;
				if (2 <= parts.Length) {
					int.TryParse(parts[1], out this._serverPort);
				}
			}
		}
		public string ToAddress { get; set; }
		public string FromAddress { get; set; }
		public EMailSender.Protections Protection { get; set; }
		public EMailSender.AuthenticateMethods AuthMethod { get; set; }
		public string UserID { get; set; }
		public string Password { get; set; }

		#region .ctor
		public ActionSmtp() {
			this.Protection = EMailSender.Protections.None;
			this.AuthMethod = EMailSender.AuthenticateMethods.None;
		}
		#endregion

		#region Public Methods
		public override bool Validate() {
			// Checks the parsed host field, so a value like ":25" fails here.
			if (Util.IsNullOrEmpty(this._serverHost)) {
				log.Error("ServerHost is not specified.");
				return false;
			}
			if (Util.IsNullOrEmpty(this.FromAddress)) {
				log.Error("FromAddress is not specified.");
				return false;
			}
			if (Util.IsNullOrEmpty(this.ToAddress)) {
				log.Error("ToAddress is not specified.");
				return false;
			}
			return true;
		}
        public override void Execute(LogData data) {
			lock(this.lockObject) {
				StringBuilder buf = new StringBuilder();
				buf.AppendFormat("Time:   {0}\r\n", data.TimeStamp.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
				if (!Util.IsNullOrEmpty(data.Level)) {
					buf.AppendFormat("level:  {0}\r\n", data.Level);
					buf.AppendFormat("code:   {0}\r\n", data.Code);
				}
				if (!Util.IsNullOrEmpty(data.Name)) {
					buf.AppendFormat("name:   {0}\r\n", data.Name);
				}
				if (!Util.IsNullOrEmpty(data.HostName)) {
					buf.AppendFormat("host:   {0}\r\n", data.HostName);
				}
				if (!Util.IsNullOrEmpty(data.Source)) {
					buf.AppendFormat("source: {0}\r\n", data.Source);
				}
				buf.AppendFormat("{0}\r\n", data.Message);
				// The full message goes into the title; GetSubject then keeps its first line and
				// at most 76 characters.
				string title = string.Format("[{0}] {1}", data.HostName, data.Message);
				if (!string.IsNullOrEmpty(data.Name)) {
					title = string.Format("[{0}]{1}", data.Name, title);
				}
				// Marked urgent only when Level is exactly "E".
				this.Send(GetSubject(title), buf.ToString(), data.Level=="E");
			}
		}
		#endregion

		#region Private Methods
		private string GetSubject(string value) {
			if (!string.IsNullOrEmpty(value)) {
				value = value.Split('\n')[0];
				if (76 < value.Length) {
					value = value.Substring(0, 76);
				}
			}
			return value;
		}
		private void Send(string subject, string body, bool urgent) {
			using (var sender = new EMailSender(this._serverHost, this._serverPort, this.Protection, this.AuthMethod, this.UserID, this.Password, null)) {
				var from = new MailAddress(this.FromAddress);
				// Split on commas only; each piece is parsed by MailAddress, which throws on an
				// invalid address.
				var to = this.ToAddress.Split(',')
						.Select(x=>new MailAddress(x))
						.ToArray();
				sender.Send(subject, body, from, to, null, null, urgent);
			}
		}
		#endregion
    }
}
