/*
 * Returns the first action table, in list order, whose IsMatch accepts the data, or null if none
 * match or the list is empty; earlier entries take precedence.
 */
using EWatch.Models.Configurations;
using EWatch.Models;
using System.Collections.Generic;

namespace EWatch.Utils
{
    public static class LogMatcher
    {
        public static ActionTable Match(List<ActionTable> actionTable, LogData data)
        {
            if (!Util.IsNullOrEmpty(actionTable))
            {
                foreach (ActionTable table in actionTable)
                {
                    if (table.IsMatch(data))
                    {
                        return table;
                    }
                }
            }
            return null;
        }
    }
}
