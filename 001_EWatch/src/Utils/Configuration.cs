/*
 * Loads a JSON configuration that maps named event-log, file and syslog sources to ordered lists
 * of action tables, and also reads server settings. The constructor works out the file path
 * through the FileName setter. When asked to load, it passes the types that
 * Util.ListTypeInNameSpace returns for EWatch.Actions to Load, which resets the dictionaries,
 * reads the file and parses it. Each action entry becomes an instance of the type registered under
 * its "type" string and is kept only if it validates. Load errors and rejected actions set
 * HasError instead of throwing, so callers must check it after loading.
 */
using log4net;
using EWatch.Models;
using EWatch.Models.Configurations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace EWatch.Utils
{
    public class Configuration
    {
        /// <summary>
        /// Keyed by the property names under the EventLog, File and Syslog sections. Each Load
        /// replaces them with new instances, so references taken before a reload keep the old
        /// contents.
        /// </summary>
        private Dictionary<string, List<ActionTable>> _eventLogs;
        private Dictionary<string, List<ActionTable>> _files;
        private Dictionary<string, List<ActionTable>> _syslogs;

        public Dictionary<string, List<ActionTable>> EventLog { get { return _eventLogs; } }
        public Dictionary<string, List<ActionTable>> File { get { return _files; } }
        public Dictionary<string, List<ActionTable>> Syslog { get { return _syslogs; } }

        private string _path;
        public string FilePath { get { return _path; } }
        private string _folder;
        public string FolderPath
        {
            get
            {
                return _folder;
            }

            // Keeps the current file name and moves it into the new folder, without reloading. For
            // example, with a path of "C:\app\etc\EWatch.config.json" and a folder of "D:\conf",
            // the path becomes "D:\conf\EWatch.config.json".
            set
            {
                _folder = value;
                _path = Path.Combine(_folder, Path.GetFileName(_path));
            }
        }

        /// <summary>
        /// Resolves the path in this order: FolderPath if it is set; otherwise
        /// CommonApplicationData\EWatch\etc, if the file exists there; otherwise the etc folder
        /// next to the executing assembly. The last choice is not checked for existence, so a
        /// missing file only shows up later as a load error.
        /// </summary>
        private string FileName
        {
            set
            {
                if (!string.IsNullOrEmpty(FolderPath))
                {
                    _path = Path.Combine(FolderPath, value);
                    return;
                }

                _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EWatch", "etc", value);

                if (System.IO.File.Exists(_path))
                {
                    return;
                }

                _path = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "etc"), value);
            }
        }

        public ServerConfiguration Server { get; private set; }

        /// <summary>
        /// Port stays at its default unless the "Server" section supplies a value.
        /// </summary>
        public class ServerConfiguration
        {
            public int Port { get; set; }
            public ServerConfiguration()
            {
                Port = 31301;
            }
        }

        private Dictionary<string, Type> _actionTypeDic;
        private bool _hasError;
        public bool HasError { get { return _hasError; } }
        protected ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public Configuration() : this(true)
        {
        }
        public Configuration(bool load) : this(load, null)
        {
        }
        /// <summary>
        /// A null filename falls back to "EWatch.config.json". With load false, no file is read and
        /// HasError stays false.
        /// </summary>
        public Configuration(bool load, string filename)
        {
            Server = new ServerConfiguration();

            FileName = filename ?? "EWatch.config.json";

            if (load)
            {
                Type[] actionTypes = Util.ListTypeInNameSpace(Assembly.GetExecutingAssembly(), "EWatch.Actions");
                Load(actionTypes);
            }
            else
            {
                _eventLogs = new Dictionary<string, List<ActionTable>>();
                _files = new Dictionary<string, List<ActionTable>>();
                _syslogs = new Dictionary<string, List<ActionTable>>();
            }
        }

        public static Configuration EmptyConfiguration()
        {
            return new Configuration(false);
        }

        /// <summary>
        /// Load can be called again to reload, and it clears HasError first. If reading or parsing
        /// throws, the dictionaries keep whatever was added before the failure.
        /// </summary>
        public void Load(Type[] actionTypes)
        {
            try
            {
                _hasError = false;
                _actionTypeDic = GetActionDictionary(actionTypes);
                _eventLogs = new Dictionary<string, List<ActionTable>>();
                _files = new Dictionary<string, List<ActionTable>>();
                _syslogs = new Dictionary<string, List<ActionTable>>();
                ParseJson(ReadJson());
            }
            catch (Exception e)
            {
                log.Error("load error", e);
                _hasError = true;
            }
        }

        private string ReadJson()
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (StreamReader sr = new StreamReader(new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// A missing section is skipped. If the same source name is added twice, Dictionary.Add
        /// throws, and Load turns that into HasError. Server is read last, so an earlier failure
        /// leaves it at its defaults.
        /// </summary>
        private void ParseJson(string json)
        {
            object parsed = JsonUtil.Parse(json);
            object eventLogs = JsonUtil.GetObject(parsed, "EventLog");
            if (eventLogs != null)
            {
                foreach (string name in JsonUtil.GetPropertyNames(eventLogs))
                {
                    object obj = JsonUtil.GetObject(eventLogs, name);
                    _eventLogs.Add(name, GetActionTable(obj));
                }
            }
            var files = JsonUtil.GetObject(parsed, "File");
            if (files != null)
            {
                foreach (string name in JsonUtil.GetPropertyNames(files))
                {
                    object obj = JsonUtil.GetObject(files, name);
                    _files.Add(name, GetActionTable(obj));
                }
            }
            var syslogs = JsonUtil.GetObject(parsed, "Syslog");
            if (syslogs != null)
            {
                foreach (string name in JsonUtil.GetPropertyNames(syslogs))
                {
                    object obj = JsonUtil.GetObject(syslogs, name);
                    _syslogs.Add(name, GetActionTable(obj));
                }
            }

            GetServerConfiguration(JsonUtil.GetObject(parsed, "Server"));
        }

        private List<ActionTable> GetActionTable(object json)
        {
            var actionTable = new List<ActionTable>();
            // Entries are walked by index, and those that JsonUtil.IsComment flags are skipped, so
            // they produce no table.
            for (var i = 0; i < JsonUtil.GetCount(json); i++)
            {
                var obj = JsonUtil.GetObject(json, i);
                if (JsonUtil.IsComment(obj)) continue;

                var table = new ActionTable
                {
                    LogLevel = JsonUtil.GetString(obj, "logLevel"),
                    EventSource = JsonUtil.GetString(obj, "source"),
                    EventId = Util.StringToInt(JsonUtil.GetString(obj, "eventId")),
                    HostName = JsonUtil.GetString(obj, "hostname"),
                    MatchPattern = JsonUtil.GetString(obj, "match"),
                    IgnorePattern = JsonUtil.GetString(obj, "ignore"),
                };
                // An entry with no "actions" array gets an empty list, because GetActions returns
                // an empty list for null.
                table.Actions = GetActions(JsonUtil.GetArray(obj, "actions"));
                actionTable.Add(table);
            }
            return actionTable;
        }

        private List<Actions.BaseAction> GetActions(object json)
        {
            var actions = new List<Actions.BaseAction>();
            if (json != null)
            {
                for (var i = 0; i < JsonUtil.GetCount(json); i++)
                {
                    Actions.BaseAction action = null;
                    object obj = JsonUtil.GetObject(json, i);
                    string type = JsonUtil.GetString(obj, "type");

                    if (_actionTypeDic.ContainsKey(type))
                    {
                        action = JsonUtil.Get(obj, _actionTypeDic[type], null) as EWatch.Actions.BaseAction;
                    }

                    // A bad action is logged, flagged and dropped, but parsing goes on, so the
                    // rest of the table is still built.
                    if (action != null)
                    {
                        if (action.Validate())
                        {
                            actions.Add(action);
                        }
                        else
                        {
                            log.WarnFormat("Validation failed : type={0}, {1}", type, action.ToString());
                            _hasError = true;
                        }
                    }
                    else
                    {
                        log.WarnFormat("Invalid action type : {0}", type);
                        _hasError = true;
                    }
                }
            }
            return actions;
        }

        /// <summary>
        /// Each action type registers itself through a public static "Name" field. A type without
        /// that field, or whose field is not a string, throws inside the try and is skipped. On a
        /// duplicate name, ret.Add throws and the exception is swallowed, so the first type listed
        /// keeps the name.
        /// </summary>
        private Dictionary<string, Type> GetActionDictionary(Type[] actionTypes)
        {
            var ret = new Dictionary<string, Type>();
            if (!Util.IsNullOrEmpty(actionTypes))
            {
                foreach (Type t in actionTypes)
                {
                    try
                    {
                        string typeName = (string)t.GetField("Name").GetValue(null);
                        if (!Util.IsNullOrEmpty(typeName))
                        {
                            ret.Add(typeName, t);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return ret;
        }

        private void GetServerConfiguration(object json)
        {
            if (json != null)
            {
                // Hands over the existing Server instance rather than creating a new one.
                JsonUtil.Get(json, Server);
            }
        }
    }
}
