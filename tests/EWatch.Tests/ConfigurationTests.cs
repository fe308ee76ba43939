/*
 * Loads configuration JSON from a temp file and checks what lands in each table and action. Valid
 * input must load complete. Invalid or unknown actions must set HasError while the valid rest
 * still loads.
 */
using System.IO;
using System.Linq;
using EWatch.Actions;
using EWatch.Models.Configurations;
using EWatch.Utils;
using Xunit;

namespace EWatch.Tests
{
    public class ConfigurationTests
    {
        private static Configuration Load(string json)
        {
            // A new temp file on each call, left in place afterwards.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            return new Configuration(true, path);
        }

        [Fact]
        public void LoadsEachTableWithItsActions()
        {
            // The string entry is a comment and is skipped. Lower-case keys such as 'serverhost'
            // match because property names are matched without case.
            Configuration config = Load(@"{ 'Server': { 'Port': 4000 }, 'File': { '[932]/tmp/a.log': [
                'a comment',
                { 'logLevel': 'E', 'source': 'app', 'eventId': 1000, 'hostname': '^web', 'match': 'disk', 'ignore': 'test', 'actions': [
                    { 'type': 'nop', 'ActionLimit': '2/60' },
                    { 'type': 'smtp', 'serverhost': 'mail:2525', 'FromAddress': 'a@b', 'ToAddress': 'c@d', 'Protection': 'STARTTLS' },
                    { 'type': 'slack', 'URL': 'http://x', 'Attachments': { 'color': 'danger' } } ] } ] } }");

            Assert.False(config.HasError);
            Assert.Equal(4000, config.Server.Port);
            // Single, because the comment entry does not count as a table.
            ActionTable table = Assert.Single(config.File["[932]/tmp/a.log"]);
            Assert.Equal(("E", "app", 1000, "^web", "disk", "test"),
                (table.LogLevel, table.EventSource, table.EventId, table.HostName, table.MatchPattern, table.IgnorePattern));
            BaseAction[] actions = table.Actions.ToArray();
            Assert.Equal("2/60", Assert.IsType<ActionNop>(actions[0]).ActionLimit);
            var smtp = Assert.IsType<ActionSmtp>(actions[1]);
            // The Protection string becomes the enum value.
            Assert.Equal(("mail:2525", EMailSender.Protections.STARTTLS), (smtp.ServerHost, smtp.Protection));
            // A JSON object set on a string property is stored as compact JSON text.
            Assert.Equal("{\"color\":\"danger\"}", Assert.IsType<ActionSlack>(actions[2]).Attachments);
        }

        [Fact]
        public void InvalidOrUnknownActionsSetHasErrorAndTheValidRestLoads()
        {
            // smtp without addresses, Attachments that are broken JSON, Attachments that are an
            // array, and an unknown type all fail; only nop is valid.
            Configuration config = Load(@"{ 'Syslog': { '514': [ { 'actions': [
                { 'type': 'smtp', 'ServerHost': 'mail' },
                { 'type': 'slack', 'URL': 'http://x', 'Attachments': '{not json' },
                { 'type': 'slack', 'URL': 'http://x', 'Attachments': [ { 'color': 'danger' } ] },
                { 'type': 'nosuch' },
                { 'type': 'nop' } ] } ] } }");

            Assert.True(config.HasError);
            Assert.IsType<ActionNop>(Assert.Single(Assert.Single(config.Syslog["514"]).Actions));
        }
    }
}
