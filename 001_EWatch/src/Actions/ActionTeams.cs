/*
 * Posts a log entry to a webhook URL as a MessageCard JSON payload. GetJSON sets an optional theme
 * color, a summary naming the host and a title from the first message line, then adds one section
 * whose facts list the entry's fields and whose text is the full message; Send posts it
 * synchronously.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using EWatch.Models;
using EWatch.Utils;

namespace EWatch.Actions {
    public class ActionTeams : BaseAction {
        public const string Name  = "teams";

		private static HttpClient httpClient = new HttpClient();

		public string URL { get; set; }
		public string ThemeColor { get; set; }

		#region .ctor
		public ActionTeams() {
		}
		#endregion

		#region Public Methods
		public override bool Validate() {
			if (Util.IsNullOrEmpty(this.URL)) {
				log.Error("URL is not specified.");
				return false;
			}
			return true;
		}
        public override void Execute(LogData data) {
			string json = GetJSON(data);
			this.Send(json);
		}
		#endregion

		#region Private Methods
		private string GetSubject(string value) {
			if (!string.IsNullOrEmpty(value)) {
				value = value.Split('\n')[0];
				// Titles keep only the first line, at most 255 characters.
				if (255 < value.Length) {
					value = value.Substring(0, 255);
				}
			}
			return value;
		}
		private string GetJSON(LogData data) {
			JObject json = new JObject();
			json["@type"] = "MessageCard";
			if (!Util.IsNullOrEmpty(this.ThemeColor)) {
				json["themeColor"] = this.ThemeColor;
			}
			json["summary"] = string.Format("notification from {0}", data.HostName);
			string title = string.Format("[{0}] {1}", data.HostName, GetSubject(data.Message));
			if (!string.IsNullOrEmpty(data.Name)) {
				title = string.Format("[{0}]{1}", data.Name, title);
			}
			json["title"] = title;
			json["sections"] = new JArray(GetSection(data));
			return json.ToString();
		}
		/// <summary>
		/// Returns a dynamic JObject so facts and text can be set as properties.
		/// </summary>
		private dynamic GetSection(LogData data) {
			dynamic section = new JObject();
			// Facts appear in this fixed order even when a field is empty; TimeStamp must have a
			// value, since .Value throws otherwise.
			section.facts = new JArray(
				GetFact("Time", data.TimeStamp.Value.ToString("yyyy-MM-dd HH:mm:ss.fff")),
				GetFact("Level", data.Level),
				GetFact("Code", data.Code.ToString()), 
				GetFact("Name", data.Name),
				GetFact("Host", data.HostName),
				GetFact("Source", data.Source));
			section.text = data.Message;
			return section;
		}
		private dynamic GetFact(string name, string value) {
			dynamic fact = new JObject();
			fact.name = name;
			// Null values become empty strings, so every fact carries a value string.
			fact.value = value??String.Empty;
			return fact;
		}
		private string Send(string postData) {
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, this.URL);
			httpRequestMessage.Content = new StringContent(postData, Encoding.UTF8, "application/json");
			HttpResponseMessage message = httpClient.Send(httpRequestMessage);
			return message.Content.ReadAsStringAsync().Result;
		}
		#endregion
    }
}
