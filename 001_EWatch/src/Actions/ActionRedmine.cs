/*
 * Files a log entry as an issue in a tracker over its JSON REST interface, unless an open issue
 * with the same subject exists. Execute builds the subject, IsIssued fetches recent open issues to
 * compare, and SendIssue posts the new one; each call goes through Request, which adds the API key
 * header. The lock makes check and create one step per instance, though the static HttpClient is
 * shared by all instances.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using log4net;
using EWatch.Models;
using EWatch.Utils;

namespace EWatch.Actions {
    public class ActionRedmine : BaseAction {
        public const string Name  = "redmine";
		private static HttpClientHandler httpClientHandler = new HttpClientHandler() {UseCookies = true};
		private static HttpClient httpClient = new HttpClient(httpClientHandler);
		private object lockObject = new object();

		public string BaseUrl { get; set; }
		public string APIKey { get; set; }
		public string ProjectID { get; set; }
		public string TrackerID { get; set; }

		#region .ctor
		public ActionRedmine() {
		}
		#endregion

		#region Public Methods
        public override void Execute(LogData data) {
			lock(this.lockObject) {
				// Example: Name "app", host "srv1", message "2019-3-25T12:34:12.158 disk full"
				// gives "[app][srv1]  disk full", the removed timestamp leaving a double space.
				string subject = string.Format("[{0}] {1}", data.HostName, DeleteTimestamp(data.Message));
				if (!string.IsNullOrEmpty(data.Name)) {
					subject = string.Format("[{0}]{1}", data.Name, subject);
				}
				// Capped at 255 characters before the duplicate check, so the compared subject is
				// exactly the one sent.
				if (255 < subject.Length) {
					subject = subject.Substring(0, 255);
				}
				if (IsIssued(subject) == false) {
					SendIssue(subject, data);
				}
			}
		}
		public override bool Validate() {
			if (Util.IsNullOrEmpty(this.BaseUrl)) {
				log.Error("BaseUrl is not specified.");
				return false;
			}
			if (Util.IsNullOrEmpty(this.APIKey)) {
				log.Error("APIKey is not specified.");
				return false;
			}
			if (Util.IsNullOrEmpty(this.ProjectID)) {
				log.Error("ProjectID is not specified.");
				return false;
			}
			if (Util.IsNullOrEmpty(this.TrackerID)) {
				log.Error("TrackerID is not specified.");
				return false;
			}
			return true;
		}
		#endregion

		#region Private Methods
		private string DeleteTimestamp(string message) {
			// 2019-3-25T12:34:12.158
			message = Regex.Replace(message, "2[0-9]{3}[-/][0-9]{1,2}[-/][0-9]{1,2}[T ][0-9]{1,2}:[0-9]{1,2}(:[0-9]{1,2}(.[0-9]+)?)?", string.Empty);
			message = Regex.Replace(message, "2[0-9]{3}[-/][0-9]{1,2}[-/][0-9]{1,2}", string.Empty);
			return message;
		}
		private bool IsIssued(string subject) {
			// Only the 100 newest open issues authored by the key's own user are checked, so an
			// older duplicate beyond them is not seen.
			string content = Request("/issues.json?author_id=me&status_id=open&sort=created_on:desc&limit=100", null, null);
			JObject json = JObject.Parse(content);
			JArray issues = json["issues"] as JArray;
			if (issues != null) {
				foreach (JToken issue in issues) {
					string issueSubject = issue["subject"].ToString();
					// Exact, case-sensitive comparison with the subject built in Execute.
					if (subject.Equals(issueSubject)) {
						return true;
					}
				}
			}
			return false;
		}
		private void SendIssue(string subject, LogData data) {
			JObject json = new JObject();
			JObject issue = new JObject();
			issue["subject"] = subject;
			issue["description"] = GetDescription(data);
			issue["project_id"] = this.ProjectID;
			issue["tracker_id"] = this.TrackerID;
			issue["status_id"] = "open";
			json["issue"] = issue;
			// Body is {"issue":{...}}; a non-empty body is what switches Request to POST.
			Request("/issues.json", json.ToString(), "application/json");
		}
		private string Request(string path, string postData, string contentType) {
			string url = this.BaseUrl.EndsWith("/")&&path.StartsWith("/") ? BaseUrl + path.Substring(1) : BaseUrl + path;
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
			if (!string.IsNullOrEmpty(postData)) {
				httpRequestMessage.Method = HttpMethod.Post;
				httpRequestMessage.Content = new StringContent(postData, Encoding.UTF8, contentType);
			}
			httpRequestMessage.Headers.Add("X-Redmine-API-Key", this.APIKey);
			HttpResponseMessage message = httpClient.Send(httpRequestMessage);
			return message.Content.ReadAsStringAsync().Result;
		}
		private string GetDescription(LogData data) {
			StringBuilder buf = new StringBuilder();
			// TimeStamp must have a value, since .Value throws otherwise; code is printed only
			// alongside a non-empty level.
			buf.AppendFormat("Time:\t{0}\r\n", data.TimeStamp.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			if (!Util.IsNullOrEmpty(data.Level)) {
				buf.AppendFormat("level:\t{0}\r\n", data.Level);
				buf.AppendFormat("code:\t{0}\r\n", data.Code);
			}
			if (!Util.IsNullOrEmpty(data.Name)) {
				buf.AppendFormat("name:\t{0}\r\n", data.Name);
			}
			if (!Util.IsNullOrEmpty(data.HostName)) {
				buf.AppendFormat("host:\t{0}\r\n", data.HostName);
			}
			if (!Util.IsNullOrEmpty(data.Source)) {
				buf.AppendFormat("source:\t{0}\r\n", data.Source);
			}
			buf.AppendFormat("{0}\r\n", data.Message);
			return buf.ToString();
		}
		#endregion
	}
}
