/*
 * These tests start the service with a JSON-like configuration, feed one input at a time (an event
 * log entry, a Shift-JIS file line, a UDP syslog datagram) and then wait for a matching entry in
 * the action log. The event log, file and syslog tests use a 'nop' action and check the logged
 * data through NopRan. The rule order is tested directly on LogMatcher.Match without the service.
 * The action limit test counts Slack posts captured by a web stub.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EWatch.Models;
using EWatch.Models.Configurations;
using EWatch.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EWatch.Tests
{
    /// <summary>
    /// Each watcher from its input to an action's run, the rules and the action limit.
    /// </summary>
    public class WatcherTests
    {
        /// <summary>
        /// Passes once some action log line starts with "INFO nop" and contains every fragment;
        /// with no fragments any nop line is enough.
        /// </summary>
        private static bool NopRan(params string[] parts)
        {
            return Service.Eventually(() => Service.ActionLog().Any(x => x.StartsWith("INFO nop") && parts.All(x.Contains)));
        }

        [Fact]
        public void EventLogEntryRunsTheMatchingRule()
        {
            // A fresh 32-hex-digit marker keeps lines from other tests from satisfying the
            // assertion.
            string marker = Guid.NewGuid().ToString("N");
            Service.Run("'EventLog': { 'EWatchTest': [ { 'logLevel': 'E', 'source': 'MyApp', 'eventId': 1000, 'actions': [ { 'type': 'nop' } ] } ] }");

            // The entry text is tab-separated: level, source, event id, message.
            Service.WriteEventLog("EWatchTest", "Error\tMyApp\t1000\tDisk full " + marker);

            Assert.True(NopRan("\"Name\":\"EWatchTest\"", "\"Source\":\"MyApp\"", "\"Code\":1000", "\"Level\":\"E\"", "\"Message\":\"Disk full " + marker));
        }

        [Fact]
        public void LineAppendedToAShiftJisFileRunsTheMatchingRule()
        {
            string file = Service.NewFile(out string marker);
            // Written before the service starts; the assertion below shows such existing content
            // never triggers an action.
            File.WriteAllText(file, "ディスク written before the start\n");
            // The "[932]" key prefix goes with the code page 932 (Shift-JIS) bytes appended below,
            // which the assertion expects decoded.
            Service.Run("'File': { '[932]" + file + "': [ { 'match': 'ディスク', 'actions': [ { 'type': 'nop' } ] } ] }");

            File.AppendAllText(file, "ディスクがいっぱいです " + marker + "\r\n", Encoding.GetEncoding(932));

            Assert.True(NopRan("\"Source\":\"" + file + "\"", "\"Message\":\"ディスクがいっぱいです " + marker + "\""));
            Assert.DoesNotContain(Service.ActionLog(), x => x.Contains("before the start"));
        }

        [Fact]
        public void SyslogDatagramRunsTheMatchingRule()
        {
            string marker = Guid.NewGuid().ToString("N");
            Service.Run("'Syslog': { '5514': [ { 'logLevel': 'E', 'hostname': '^web[0-9]+$', 'actions': [ { 'type': 'nop' } ] } ] }");

            // Priority 11 is facility 1 times 8 plus severity 3 (error), which gives level "E";
            // the padded "Dec  1" has no year, so only "-12-01T10:20:30" is checked.
            byte[] datagram = Encoding.UTF8.GetBytes("<11>Dec  1 10:20:30 web01 disk full " + marker);
            using (var udp = new UdpClient())
            {
                udp.Send(datagram, datagram.Length, "127.0.0.1", 5514);
            }

            // Source is the sender's address, not the hostname in the message.
            Assert.True(NopRan("\"Name\":\"5514\"", "\"HostName\":\"web01\"", "-12-01T10:20:30\"", "\"Source\":\"127.0.0.1\"", "\"Message\":\"disk full " + marker + "\"", "\"Level\":\"E\""));
        }

        [Fact]
        public void FirstTableWhoseRulesAllHoldIsMatched()
        {
            // The first table sets every rule; the empty second table matches anything that falls
            // through.
            var error = new ActionTable { LogLevel = "E", EventSource = "app", EventId = 1000, HostName = "^web[0-9]+$", MatchPattern = "disk", IgnorePattern = "test" };
            var any = new ActionTable();
            var tables = new List<ActionTable> { error, any };
            LogData With(Action<LogData> change)
            {
                var data = new LogData { Level = "E", Source = "app", Code = 1000, HostName = "web01", Message = "disk full" };
                change(data);
                return data;
            }

            Assert.Same(error, LogMatcher.Match(tables, With(x => { })));
            // A null level still satisfies the first table's level rule.
            Assert.Same(error, LogMatcher.Match(tables, With(x => x.Level = null)));
            Assert.Same(any, LogMatcher.Match(tables, With(x => x.Level = "W")));
            Assert.Same(any, LogMatcher.Match(tables, With(x => x.Source = "other")));
            Assert.Same(any, LogMatcher.Match(tables, With(x => x.Code = 1001)));
            Assert.Same(any, LogMatcher.Match(tables, With(x => x.HostName = "db01")));
            Assert.Same(any, LogMatcher.Match(tables, With(x => x.Message = "cpu load")));
            // "disk test" passes MatchPattern but hits IgnorePattern, so it falls through; with no
            // fallback table Match returns null.
            Assert.Same(any, LogMatcher.Match(tables, With(x => x.Message = "disk test")));
            Assert.Null(LogMatcher.Match(new List<ActionTable> { error }, With(x => x.Message = "disk test")));
        }

        [Fact]
        public void ActionLimitRunsTimesThenNotifiesOnceThenStaysSilent()
        {
            string file = Service.NewFile(out string marker);
            string url = Service.WebStub + "/limit-" + marker;
            // '2/60' allows two runs; five lines are appended to exceed it.
            Service.Run("'File': { '" + file + "': [ { 'actions': [ { 'type': 'slack', 'URL': '" + url + "', 'ActionLimit': '2/60' } ] } ] }");

            File.AppendAllText(file, string.Concat(Enumerable.Range(1, 5).Select(i => marker + " " + i + "\n")));

            Func<string[]> posts = () => JArray.Parse(new HttpClient().GetStringAsync(Service.WebStub + "/kept").Result)
                .Where(x => (string)x["path"] == "/limit-" + marker).Select(x => (string)x["body"]["text"]).ToArray();
            // Three posts are expected: two lines plus one limit-reached notice.
            Assert.True(Service.Eventually(() => posts().Length == 3));
            // Waits a second and recounts to show no further posts arrive.
            Thread.Sleep(1000);
            Assert.Equal(2, posts().Count(x => x.Contains(marker)));
            Assert.Single(posts(), x => x.Contains(LogData.CreateLimitReached().Message));
        }
    }
}
