using EWatch.Models;
using log4net;

namespace EWatch.Utils
{
    /// <summary>
    /// The action log: each action run and each action error, through a logger of its own.
    /// </summary>
    public static class ActionLogger
    {
        private static readonly ILog log = LogManager.GetLogger("ActionLogger");

        public static void Info(string actionName, LogData data)
        {
            log.InfoFormat("{0} {1}", actionName, data);
        }

        public static void Error(string actionName, string message, LogData data)
        {
            log.ErrorFormat("{0} {1} {2}", actionName, message, data);
        }
    }
}
