/*
 * Posts a log entry to an incoming-webhook URL as JSON. Execute builds a labelled text body and a
 * one-line title, GetJSON places them either in the configured attachment template or in a plain
 * text field and adds optional sender overrides, and Send posts the result synchronously. Validate
 * rejects a missing URL and an Attachments value that does not parse as a JSON object, which
 * GetJSON relies on when it casts and fills it.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using EWatch.Models;
using EWatch.Utils;

namespace EWatch.Actions {
    public class ActionSlack : BaseAction {
        public const string Name  = "slack";

		private static HttpClient httpClient = new HttpClient();

		public string URL { get; set; }
		public string Attachments { get; set; }
		public string IconEmoji { get; set; }
		public string UserName { get; set; }
		public string Channel { get; set; }

		#region .ctor
		public ActionSlack() {
		}
		#endregion

		#region Public Methods
		public override bool Validate() {
			if (Util.IsNullOrEmpty(this.URL)) {
				log.Error("Token is not specified.");
				return false;
			}
			if (!Util.IsNullOrEmpty(this.Attachments) && !(JsonUtil.Parse(this.Attachments) is JObject)) {
				log.Error("Attachments is invalid.");
				return false;
			}
			return true;
		}
        public override void Execute(LogData data) {
			StringBuilder buf = new StringBuilder();
			buf.AppendFormat("Time:   {0}\n", data.TimeStamp.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			if (!Util.IsNullOrEmpty(data.Level)) {
				buf.AppendFormat("level:  {0}\n", data.Level);
				buf.AppendFormat("code:   {0}\n", data.Code);
			}
			if (!Util.IsNullOrEmpty(data.Name)) {
				buf.AppendFormat("name:   {0}\n", data.Name);
			}
			if (!Util.IsNullOrEmpty(data.HostName)) {
				buf.AppendFormat("host:   {0}\n", data.HostName);
			}
			if (!Util.IsNullOrEmpty(data.Source)) {
				buf.AppendFormat("source: {0}\n", data.Source);
			}
			buf.AppendFormat("{0}\n", data.Message);
			// Title is "[host] first line", prefixed with "[name]" without a space, e.g.
			// "[app][srv1] disk full".
			string title = string.Format("[{0}] {1}", data.HostName, GetSubject(data.Message));
			if (!Util.IsNullOrEmpty(data.Name)) {
				title = string.Format("[{0}]{1}", data.Name, title);
			}

			string postData = GetJSON(title, buf.ToString());
			Send(postData);
		}
		#endregion

		#region Private Methods
		private string GetSubject(string value) {
			if (!string.IsNullOrEmpty(value)) {
				// Keeps only the first line, capped at 255 characters; null or empty input comes
				// back unchanged.
				value = value.Split('\n')[0];
				if (255 < value.Length) {
					value = value.Substring(0, 255);
				}
			}
			return value;
		}
		private string GetJSON(string title, string text) {
			JObject json = new JObject();
			if (!Util.IsNullOrEmpty(this.Attachments)) {
				JObject attachments = JsonUtil.Parse(this.Attachments) as JObject;
				// These three keys overwrite any of the same name in the template, which is then
				// sent as the single element of the attachments array.
				attachments["title"] = title;
				attachments["text"] = text;
				attachments["fallback"] = title;
				json["attachments"] = new JArray(attachments);
			} else {
				// Without a template, title and body become one text field separated by a newline.
				json["text"] = string.Join("\n", title, text);
			}
			if (!Util.IsNullOrEmpty(this.UserName)) {
				// Either sender override alone also sets as_user to "0".
				json["as_user"] = "0";
				json["username"] = this.UserName;
			}
			if (!Util.IsNullOrEmpty(this.IconEmoji)) {
				json["as_user"] = "0";
				json["icon_emoji"] = this.IconEmoji;
			}
			if (!Util.IsNullOrEmpty(this.Channel)) {
				json["channel"] = this.Channel;
			}
			return json.ToString();
		}
		private string Send(string payload) {
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, this.URL);
			httpRequestMessage.Content = new StringContent(payload, Encoding.UTF8, "application/json");
			HttpResponseMessage message = httpClient.Send(httpRequestMessage);
			return message.Content.ReadAsStringAsync().Result;
		}
		#endregion
	}
}
