/*
 * Files a log entry as an issue in a bug tracker by posting to its web pages. Execute logs in,
 * scrapes the project list for the ID matching Project, selects that project, then reads a form
 * token from the report page and posts the issue, in that order. Every step goes through Request,
 * whose static HttpClient keeps cookies, so the login session carries over to the later posts.
 * Validate checks only BaseUrl and Project.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using log4net;
using EWatch.Utils;
using EWatch.Models;

namespace EWatch.Actions {
    public class ActionMantis : BaseAction {
        public const string Name  = "mantis";

		public string BaseUrl { get; set; }
		public string UserID { get; set; }
		public string Password { get; set; }
		public string Project { get; set; }

		#region .ctor
		public ActionMantis() {
		}
		#endregion

		#region Public Methods
		public override void Execute(LogData data) {
			DoLogin();
			string projectId = GetProjectID();
			SetProjectID(projectId);
			Report(projectId, data.Message, GetDescription(data));
		}
		public override bool Validate() {
			if (Util.IsNullOrEmpty(BaseUrl)) {
				log.Error("BaseUrl is not specified.");
				return false;
			}
			if (Util.IsNullOrEmpty(Project)) {
				log.Error("Project is not specified.");
				return false;
			}
			return true;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Static, so the cookie container is shared by every instance and the session persists
		/// between Execute calls.
		/// </summary>
		private static HttpClientHandler httpClientHandler = new HttpClientHandler() {UseCookies = true};
		private static HttpClient httpClient = new HttpClient(httpClientHandler);

		/// <summary>
		/// The first request carries no form, so any cookie the login page sets is already held
		/// when the credentials are posted in the second.
		/// </summary>
		private void DoLogin() {
			this.Request("login.php", null);
			this.Request("login.php", new Dictionary<string,string>() {
								{"username", this.UserID},
								{"password", this.Password},
								{"secure_session", "on"},
							});
		}
		private string GetProjectID() {
			log.DebugFormat("GetProjectID {0}", this.Project);
			string content = this.Request("my_view_page.php", null);
			// Line breaks are removed first so the pattern can match the whole select element,
			// with up to 100 option tags, as one run of text.
			Match matchProjects = Regex.Match(Regex.Replace(content, @"[\r\n]", ""), @"<select name=""project_id""[^>]+>(<option[^>]+>[^<]+</option>){1,100}");
			if (matchProjects != null) {
				MatchCollection matches = Regex.Matches(matchProjects.Groups[0].Value, @"<option value=""([^""]+)""[^>]*>([^<]+)</option>");
				foreach (Match match in matches) {
					log.DebugFormat("project name={0} id={1}", match.Groups[2].Value, match.Groups[1].Value);
					string projectName = match.Groups[2].Value;
					// The first option whose text equals Project or contains an unanchored regex
					// match of it wins, so "Web" selects "WebShop" if listed first; its value
					// attribute is the ID.
					if (projectName.Equals(this.Project) || Regex.IsMatch(projectName, this.Project)) {
						return match.Groups[1].Value;
					}
				}
			}
			log.Debug("Cannot get project ID");
			throw new Exception(string.Format("Cannot get project ID of {0}.", this.Project));
		}
		private void SetProjectID(string projectId) {
			log.DebugFormat("SetProjectID {0}", projectId);
			this.Request("set_project.php", new Dictionary<string,string>() {
								{"project_id", projectId},
							});
		}
		private void Report(string projectId, string summary, string description) {
			// get bug_report_token
			string content = this.Request("bug_report_page.php", null);
			Match match = Regex.Match(content, @"name=""bug_report_token"" value=""([^""]*)""");
			if (match != null) {
				string token = match.Groups[1].Value;
				var form = new Dictionary<string,string>() {
								{"bug_report_token", token},
								{"project_id", projectId},
								{"category_id", "1"},
								{"summary", summary},
								{"description", description},
							};
				this.Request("bug_report.php", form);
			} else {
				throw new Exception(string.Format("Cannot report. projectID={0}.", projectId));
			}
		}
		private string Request(string path, Dictionary<string,string> paramDict) {
			string url = this.BaseUrl.EndsWith("/")&&path.StartsWith("/") ? BaseUrl + path.Substring(1) : BaseUrl + path;
			// Every call is a POST, with a form-encoded body only when paramDict is given; the
			// body is read synchronously through Result and returned whatever the status code.
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(url));
			if (paramDict != null) {
				httpRequestMessage.Content = new FormUrlEncodedContent(paramDict);
			}
			HttpResponseMessage message = httpClient.Send(httpRequestMessage);
			return message.Content.ReadAsStringAsync().Result;
		}
		private string GetDescription(LogData data) {
			StringBuilder buf = new StringBuilder();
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
