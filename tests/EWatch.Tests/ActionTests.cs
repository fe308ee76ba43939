using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EWatch.Tests
{
    /// <summary>
    /// Each action from a watched input to what its peer received: aiosmtpd's maildir, the web stand-in's kept posts, Redmine.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// Earlier runs' mails stay in this folder, so mail is found by marker rather than by
        /// count.
        /// </summary>
        private const string MailDir = "/tmp/ewatch-mail/new";

        /// <summary>
        /// Fetches every kept post on each call and keeps the bodies whose path matches exactly, in
        /// the order they were received.
        /// </summary>
        private static JToken[] Kept(string path)
        {
            return JArray.Parse(new HttpClient().GetStringAsync(Service.WebStub + "/kept").Result)
                .Where(x => (string)x["path"] == path).Select(x => x["body"]).ToArray();
        }

        /// <summary>
        /// Watches a new file with one rule of the given actions and appends a line with a marker of its own.
        /// </summary>
        private static string RunOnNewLine(string actions, out string file, string line = "disk full ")
        {
            // The file does not exist yet when the service starts, so the watcher starts at
            // position 0 and reads the whole appended line.
            file = Service.NewFile(out string marker);
            Service.Run("'File': { '" + file + "': [ { 'actions': [ " + actions + " ] } ] }");
            File.AppendAllText(file, line + marker + "\n");
            // Without the '\n', as the watcher hands the line on.
            return line + marker;
        }

        [Fact]
        public void SmtpMailsTheEventAndARefusedRecipientIsAnActionError()
        {
            string marker = Guid.NewGuid().ToString("N");
            // Two smtp actions on one rule: the first has two recipients, and the server refuses
            // the second's non-ASCII address.
            Service.Run("'EventLog': { 'EWatchMail': [ { 'actions': [ "
                + "{ 'type': 'smtp', 'ServerHost': '127.0.0.1:2525', 'FromAddress': 'ewatch@localhost', 'ToAddress': 'admin@localhost,ops@localhost' }, "
                + "{ 'type': 'smtp', 'ServerHost': '127.0.0.1:2525', 'FromAddress': 'ewatch@localhost', 'ToAddress': 'ユーザー@localhost' } ] } ] }");

            // Tab-separated fields: type Error, source MyApp, event id 1000, then a Japanese
            // message with the marker.
            Service.WriteEventLog("EWatchMail", "Error\tMyApp\t1000\tディスクがいっぱいです " + marker);

            string[] mail = null;
            // Each mail file is split at its first blank line into headers and a base64 body. CRLF
            // is normalized first, so "\n\n" finds that blank line.
            Assert.True(Service.Eventually(() => (mail = Directory.GetFiles(MailDir).Select(File.ReadAllText)
                .Select(x => x.Replace("\r\n", "\n").Split("\n\n", 2)).FirstOrDefault(x => Decode(x[1]).Contains(marker))) != null));
            Assert.Matches("(?m)^From: ewatch@localhost$", mail[0]);
            // The comma-separated ToAddress comes out joined by ", ".
            Assert.Matches("(?m)^To: admin@localhost, ops@localhost$", mail[0]);
            Assert.Matches("(?m)^X-Priority: 1$", mail[0]);
            // The subject may span several UTF-8 B encoded-words; their bytes are joined before
            // decoding, so a character split between two words still decodes.
            string subject = Encoding.UTF8.GetString(Regex.Matches(mail[0], @"=\?UTF-8\?B\?([^?]*)\?=")
                .SelectMany(x => Convert.FromBase64String(x.Groups[1].Value)).ToArray());
            Assert.StartsWith("[EWatchMail][" + Environment.MachineName + "] ディスクがいっぱいです", subject);
            // The body lines end in CRLF; ".*" skips the one line between name and source.
            Assert.Matches("level:  E\r\ncode:   1000\r\nname:   EWatchMail\r\n.*\r\nsource: MyApp\r\nディスクがいっぱいです " + marker, Decode(mail[1]));
            // The refused recipient shows as an ERROR line carrying the server's reply and the log
            // data with the marker.
            Assert.True(Service.Eventually(() => Service.ActionLog().Any(x => x.StartsWith("ERROR smtp 500 Error: strict ASCII mode") && x.Contains(marker))));
        }

        private static string Decode(string base64)
        {
            // The base64 body is wrapped across lines, so the newlines go before decoding.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Replace("\n", "")));
        }

        [Fact]
        public void SlackPostsTextOrAttachments()
        {
            // A path unique to this run, so Kept finds only these posts.
            string path = "/slack-" + Guid.NewGuid().ToString("N");
            string message = RunOnNewLine("{ 'type': 'slack', 'URL': '" + Service.WebStub + path + "/text', 'UserName': 'ewatch', 'IconEmoji': ':fire:', 'Channel': '#ops' }, "
                + "{ 'type': 'slack', 'URL': '" + Service.WebStub + path + "/attachments', 'Attachments': { 'color': 'danger' } }", out string file);

            Assert.True(Service.Eventually(() => Kept(path + "/text").Length == 1 && Kept(path + "/attachments").Length == 1));
            string title = "[" + file + "][" + Environment.MachineName + "] " + message;
            JToken text = Kept(path + "/text")[0];
            // Text form: the title, then "Time:" and the other fields, ending with the source and
            // the message.
            Assert.StartsWith(title + "\nTime:   ", (string)text["text"]);
            Assert.EndsWith("source: " + file + "\n" + message + "\n", (string)text["text"]);
            // as_user is "0"; the other three come from the action's settings.
            Assert.Equal(("0", "ewatch", ":fire:", "#ops"), ((string)text["as_user"], (string)text["username"], (string)text["icon_emoji"], (string)text["channel"]));
            JToken attachment = Kept(path + "/attachments")[0]["attachments"][0];
            // The color comes from the configured Attachments; title and fallback both carry the
            // title.
            Assert.Equal(("danger", title, title), ((string)attachment["color"], (string)attachment["title"], (string)attachment["fallback"]));
            Assert.EndsWith(message + "\n", (string)attachment["text"]);
        }

        [Fact]
        public void TeamsPostsAMessageCard()
        {
            string path = "/teams-" + Guid.NewGuid().ToString("N");
            string message = RunOnNewLine("{ 'type': 'teams', 'URL': '" + Service.WebStub + path + "', 'ThemeColor': 'FF0000' }", out string file);

            Assert.True(Service.Eventually(() => Kept(path).Length == 1));
            JToken card = Kept(path)[0];
            Assert.Equal(("MessageCard", "FF0000", "[" + file + "][" + Environment.MachineName + "] " + message),
                ((string)card["@type"], (string)card["themeColor"], (string)card["title"]));
            JToken section = card["sections"][0];
            // The facts come in this fixed order, so the Source fact is index 5.
            Assert.Equal(new[] { "Time", "Level", "Code", "Name", "Host", "Source" }, section["facts"].Select(x => (string)x["name"]));
            Assert.Equal((file, message), ((string)section["facts"][5]["value"], (string)section["text"]));
        }

        [Fact]
        public void RedmineIssueIsCreatedOnceForTheSameSubject()
        {
            string key = Environment.GetEnvironmentVariable("REDMINE_API_KEY");
            // Doubled braces are literal braces in string.Format.
            string actions = string.Format("{{ 'type': 'redmine', 'BaseUrl': 'http://127.0.0.1:3000/', 'APIKey': '{0}', 'ProjectID': '{1}', 'TrackerID': '{2}' }}",
                key, Environment.GetEnvironmentVariable("REDMINE_PROJECT_ID"), Environment.GetEnvironmentVariable("REDMINE_TRACKER_ID"));
            string message = RunOnNewLine(actions, out string file, "2026-12-11 10:00:00 disk full ");
            // The leading date and time are absent from the subject, but the space after them
            // stays, hence two spaces: "[f][h] " + " disk full m".
            string subject = "[" + file + "][" + Environment.MachineName + "]  disk full " + message.Split(' ').Last();
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("X-Redmine-API-Key", key);
            // Open issues whose subject matches exactly; limit 100 is the most one call returns.
            Func<JToken[]> issues = () => JObject.Parse(client.GetStringAsync("http://127.0.0.1:3000/issues.json?status_id=open&limit=100").Result)["issues"]
                .Where(x => (string)x["subject"] == subject).ToArray();
            Assert.True(Service.Eventually(() => issues().Length == 1));

            // Only the time differs, so the subject stays the same.
            File.AppendAllText(file, message.Replace("10:00:00", "11:00:00") + "\n");

            // Two INFO lines show the action ran for both lines, since Run cleared the log.
            Assert.True(Service.Eventually(() => Service.ActionLog().Count(x => x.StartsWith("INFO redmine")) == 2));
            // Gives a late duplicate issue time to appear before counting.
            Thread.Sleep(2000);
            Assert.Single(issues());
            Assert.Contains("source:\t" + file, (string)issues()[0]["description"]);
        }

        [Fact]
        public void MantisBugIsFiledInTheNamedProjectAndAnUnknownProjectIsAnActionError()
        {
            string mantis = "'BaseUrl': '" + Service.WebStub + "/mantis/', 'UserID': 'administrator', 'Password': 'root'";
            string message = RunOnNewLine("{ 'type': 'mantis', " + mantis + ", 'Project': 'ewatch' }, { 'type': 'mantis', " + mantis + ", 'Project': 'nosuch' }", out string file);

            JToken bug = null;
            Assert.True(Service.Eventually(() => (bug = Kept("/bug_report.php").LastOrDefault(x => (string)x["summary"] == message)) != null));
            Assert.Equal("1", (string)bug["project_id"]);
            Assert.EndsWith("source:\t" + file + "\r\n" + message + "\r\n", (string)bug["description"]);
            Assert.True(Service.Eventually(() => Service.ActionLog().Any(x => x.StartsWith("ERROR mantis Cannot get project ID of nosuch.") && x.Contains(message))));
        }

        [Fact]
        public void SyslogSendsTheLogToPort514()
        {
            string file = Service.NewFile(out string marker);
            Service.Run("'File': { '" + file + "': [ { 'actions': [ { 'type': 'syslog', 'RemoteHost': '127.0.0.1' } ] } ] }, "
                + "'Syslog': { '514': [ { 'actions': [ { 'type': 'nop' } ] } ] }");

            File.AppendAllText(file, "disk full " + marker + "\n");

            // The received log's Name is the port, and its HostName and Message are those of the
            // sender.
            Assert.True(Service.Eventually(() => Service.ActionLog().Any(x => x.StartsWith("INFO nop") && x.Contains("\"Name\":\"514\"")
                && x.Contains("\"HostName\":\"" + Environment.MachineName + "\"") && x.Contains("\"Message\":\"disk full " + marker + "\""))));
        }
    }
}
