/*
 * Runs as a Windows service. Start loads the configuration, opens the command server on the
 * configured port, and starts one watcher for each key in the EventLog, File and Syslog sections.
 * Each watcher calls back with a LogData. Dispatch forwards that LogData to LogSender, then queues
 * the actions of the table that LogMatcher.Match returns. Start, Stop and Reload all hold _lock,
 * and _watcherStops keeps each started watcher's stop delegate so the watchers can be ended later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using EWatch.Actions;
using EWatch.Models;
using EWatch.Models.Configurations;
using EWatch.Server;
using EWatch.Utils;
using EWatch.Watchers;
using log4net;

namespace EWatch
{
    /// <summary>
    /// The EventWatch service: the command server and a watcher for each key of the configuration.
    /// </summary>
    public class EWService : ServiceBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(EWService));

        /// <summary>
        /// This is the only instance. Program runs it as the service, and CommandServer reads
        /// Configuration from it for every command.
        /// </summary>
        public static EWService Instance { get; } = new EWService();

        private readonly object _lock = new object();
        /// <summary>
        /// Holds one stop delegate for each watcher whose start did not throw. The list is cleared
        /// after each StopWatchers, so a later reload does not call the same stop twice.
        /// </summary>
        private readonly List<Action> _watcherStops = new List<Action>();
        private CommandServer _server;

        /// <summary>
        /// The configuration the watchers run on.
        /// </summary>
        public Configuration Configuration { get; private set; }

        private EWService()
        {
            ServiceName = "EventWatch";
        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            Stop();
        }

        public void Start()
        {
            // The same lock as Stop and Reload, so their steps never interleave across threads.
            lock (_lock)
            {
                Configuration = Load();
                _server = new CommandServer(Configuration.Server.Port);
                _server.Start();
                StartWatchers();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                StopWatchers();
                // Requires that Start has run, because _server is assigned only in Start.
                _server.Stop();
                log.Info("stopped.");
            }
        }

        /// <summary>
        /// Loads the configuration again and restarts the watchers on it.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                // The new configuration is loaded before StopWatchers, so the old watchers keep
                // running while the file is read. The command server is not recreated, so a
                // changed port only takes effect on the next Start.
                Configuration config = Load();
                StopWatchers();
                Configuration = config;
                StartWatchers();
            }
        }

        private static Configuration Load()
        {
            var config = new Configuration();
            // HasError only changes this log line; the configuration is used either way.
            log.InfoFormat("configuration loaded from {0}{1}", config.FilePath, config.HasError ? " with errors" : string.Empty);
            return config;
        }

        private void StartWatchers()
        {
            // Each lambda builds and starts a watcher for one key and returns that watcher's Stop
            // method. Watch stores the returned method.
            Watch("EventLog", Configuration.EventLog, (name, onLog) =>
            {
                var watcher = new EventLogWatcher(name, onLog);
                watcher.Start();
                return watcher.Stop;
            });
            Watch("File", Configuration.File, (name, onLog) =>
            {
                var watcher = new FileWatcher(name, onLog);
                watcher.Start();
                return watcher.Stop;
            });
            Watch("Syslog", Configuration.Syslog, (name, onLog) =>
            {
                var watcher = new SyslogWatcher(name, onLog);
                watcher.Start();
                return watcher.Stop;
            });
        }

        private void Watch(string section, Dictionary<string, List<ActionTable>> tables, Func<string, Action<LogData>, Action> start)
        {
            foreach (var pair in tables)
            {
                log.InfoFormat("{0} {1}: {2}", section, pair.Key, string.Join("; ", pair.Value.Select(x => string.Format("match={0} ignore={1} actions={2}",
                    x.MatchPattern, x.IgnorePattern, string.Join(",", x.Actions.Select(action => action.GetName()))))));
                // A key whose watcher fails to start is logged and skipped, and the remaining keys
                // still start.
                try
                {
                    // The callback captures this key's table list, so each watcher matches only
                    // against its own tables.
                    _watcherStops.Add(start(pair.Key, data => Dispatch(pair.Value, data)));
                }
                catch (Exception e)
                {
                    log.Error(string.Format("cannot watch {0} {1}", section, pair.Key), e);
                }
            }
        }

        private void StopWatchers()
        {
            _watcherStops.ForEach(stop => stop());
            _watcherStops.Clear();
        }

        /// <summary>
        /// Sends the log to the receiving clients, then runs the actions of the first matching table.
        /// </summary>
        private static void Dispatch(List<ActionTable> tables, LogData data)
        {
            // Runs on whatever thread the watcher calls back on. Catching here keeps an error in
            // sending or matching from escaping into, for example, SyslogWatcher's receive loop.
            try
            {
                LogSender.Send(data);
                ActionTable table = LogMatcher.Match(tables, data);
                if (table != null)
                {
                    foreach (BaseAction action in table.Actions)
                    {
                        // Each action runs on the thread pool with the LogData as state, so
                        // Dispatch does not wait for it. Errors inside those runs are outside this
                        // try.
                        ThreadPool.QueueUserWorkItem(action.ExecuteStart, data);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("dispatch error", e);
            }
        }
    }
}
