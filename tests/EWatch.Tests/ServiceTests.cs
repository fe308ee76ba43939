/*
 * Checks the service run as its own process, started and stopped by SIGTERM, and each EWatchCLI
 * command run against the in-process service through Service. Each check looks at the exit code
 * and output, and for reload and receive also at the logs that follow.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EWatch.Tests
{
    /// <summary>
    /// The service's start and stop, and EWatchCLI's commands against it.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void ProgramStartsListensAndStopsOnSigterm()
        {
            // A port other than Service.Port, so this process does not clash with the in-process
            // service.
            const int port = 31398;
            Service.WriteConfig(port, "'File': {}");
            using (Process service = Service.Start("EWatch.dll"))
            {
                var output = new ConcurrentQueue<string>();
                // Output is collected as it arrives; e.Data is null at end of stream, hence the
                // null checks below.
                service.OutputDataReceived += (sender, e) => output.Enqueue(e.Data);
                service.BeginOutputReadLine();
                Assert.True(Service.Eventually(() => output.Any(x => x != null && x.Contains("listening on 0.0.0.0:" + port))));

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                // Gives the process 10 s to stop.
                Assert.True(service.WaitForExit(10000));
                Assert.Equal(0, service.ExitCode);
                Assert.Contains(output, x => x != null && x.Contains("configuration loaded from"));
                Assert.Contains(output, x => x != null && x.Contains("stopped."));
            }
        }

        [Fact]
        public void VersionPrintsTheServiceFileVersion()
        {
            Service.Run("'File': {}");

            Assert.Equal((0, "version 1.0.0.0\n"), Service.Cli("version"));
        }

        [Fact]
        public void ReloadTakesTheEditedConfigurationIntoUse()
        {
            string file = Service.NewFile(out string marker);
            Service.Run("'File': {}");
            // Edits the file without reloading, so the service keeps the old configuration until
            // the CLI reload.
            Service.WriteConfig(Service.Port, "'File': { '" + file + "': [ { 'actions': [ { 'type': 'nop' } ] } ] }");

            Assert.Equal((0, "completed.\n"), Service.Cli("reload"));

            File.AppendAllText(file, marker + "\n");
            // Only the reloaded configuration watches this file, so the nop line proves the reload
            // took effect.
            Assert.True(Service.Eventually(() => Service.ActionLog().Any(x => x.StartsWith("INFO nop") && x.Contains(marker))));
        }

        [Fact]
        public void ReceivePrintsEachLogAsAJsonLine()
        {
            string file = Service.NewFile(out string marker);
            // No actions; the log still reaches the receive client.
            Service.Run("'File': { '" + file + "': [] }");
            // receive keeps running and prints a line for each log.
            using (Process cli = Service.Start("EWatchCLI.dll", "-s", "127.0.0.1:" + Service.Port, "receive"))
            {
                var lines = new ConcurrentQueue<string>();
                cli.OutputDataReceived += (sender, e) => lines.Enqueue(e.Data);
                cli.BeginOutputReadLine();

                // the client is registered once the command line has arrived: write until its log comes back
                Assert.True(Service.Eventually(() =>
                {
                    // Lines written before the client registers are lost, so each poll appends
                    // again; several marker lines may arrive.
                    File.AppendAllText(file, marker + "\n");
                    return lines.Any(x => x != null && x.Contains(marker));
                }));
                // receive is still running after a log has arrived.
                Assert.False(cli.HasExited);
                cli.Kill();

                JObject log = JObject.Parse(lines.First(x => x != null && x.Contains(marker)));
                // Name and Source are both the plain path, since the key has no code page prefix.
                Assert.Equal((file, file, marker), ((string)log["LogData"]["Name"], (string)log["LogData"]["Source"], (string)log["LogData"]["Message"]));
            }
        }

        [Fact]
        public void UnknownCommandsAndOptionsEndNonZeroAndHelpPrintsTheOptions()
        {
            Service.Run("'File': {}");

            (int exitCode, string output) = Service.Cli("nosuch");
            Assert.NotEqual(0, exitCode);
            // An unknown command is reported on standard output with a non-zero exit code.
            Assert.StartsWith("[error] unknown command: nosuch\n", output);

            (exitCode, output) = Service.Cli("--bogus", "version");
            Assert.NotEqual(0, exitCode);
            // An unknown option fails even when a valid command follows it.
            Assert.StartsWith("unknown option : --bogus\n", output);

            Assert.StartsWith("-s,--server hostname[:port]\tSpecify server host and port number.", Service.Cli("-h").Item2);
        }
    }
}
