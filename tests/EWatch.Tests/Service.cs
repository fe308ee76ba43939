using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EWatch.Tests
{
    /// <summary>
    /// Joins the tests to EWService as Program does (code pages, log4net, here into memory), on a configuration of the test's own.
    /// </summary>
    public static class Service
    {
        /// <summary>
        /// Differs from the default port and from the port of the start/stop test, which runs its
        /// own process.
        /// </summary>
        public const int Port = 31399;
        public const string WebStub = "http://127.0.0.1:31380";
        /// <summary>
        /// Keeps log events in memory for ActionLog; it is cleared on every Run.
        /// </summary>
        private static readonly MemoryAppender _memory = new MemoryAppender();
        private static bool _started;

        static Service()
        {
            // Makes code pages such as 932 available on .NET.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // log4net is configured on the repository of EWService's assembly, the one the service
            // logs to.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(EWService).Assembly), _memory);
        }

        /// <summary>
        /// Writes the configuration beside EWatch.dll (single quotes allowed) and starts or reloads the service on it.
        /// </summary>
        public static void Run(string sections)
        {
            // Written first, because both Start and Reload read the file.
            WriteConfig(Port, sections);
            _memory.Clear();
            // The service starts once per test process, and later runs reload it.
            if (_started)
            {
                EWService.Instance.Reload();
            }
            else
            {
                EWService.Instance.Start();
                _started = true;
            }
        }

        public static void WriteConfig(int port, string sections)
        {
            // The etc folder beside the binaries is where Configuration looks when no file exists
            // under common application data.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "etc", "EWatch.config.json"),
                "{ 'Server': { 'Port': " + port + " }, " + sections + " }");
        }

        /// <summary>
        /// The rendered lines of the action log.
        /// </summary>
        public static string[] ActionLog()
        {
            // Only ActionLogger events, each as "LEVEL message", for instance "INFO nop ...".
            return _memory.GetEvents().Where(x => x.LoggerName == "ActionLogger")
                .Select(x => x.Level + " " + x.RenderedMessage).ToArray();
        }

        /// <summary>
        /// Waits up to 20 s for the condition.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            // Polls every 100 ms and checks the condition at least once.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 20; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends an entry "Type\tSource\tEventId\tMessage" to the stand-in event log of that name.
        /// </summary>
        public static void WriteEventLog(string logName, string entry)
        {
            // AppendAllText does not create folders.
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eventlog"));
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "eventlog", logName + ".log"), entry + "\n");
        }

        /// <summary>
        /// A new file path in the temp folder, and its line of text with a marker of its own.
        /// </summary>
        public static string NewFile(out string marker)
        {
            marker = Guid.NewGuid().ToString("N");
            // Only a unique path; the file is not created here.
            return Path.Combine(Path.GetTempPath(), "ewatch-" + marker + ".log");
        }

        /// <summary>
        /// Starts a program of the test's output folder, e.g. EWatchCLI.dll.
        /// </summary>
        public static Process Start(string program, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each argument unquoted and unsplit.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            args.ToList().ForEach(info.ArgumentList.Add);
            return Process.Start(info);
        }

        /// <summary>
        /// Runs EWatchCLI against the service to its end: its exit code and output.
        /// </summary>
        public static (int, string) Cli(params string[] args)
        {
            using (Process process = Start("EWatchCLI.dll", new[] { "-s", "127.0.0.1:" + Port }.Concat(args).ToArray()))
            {
                // Output is read before WaitForExit, so a full pipe cannot stall the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
