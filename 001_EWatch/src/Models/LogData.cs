/*
 * One log entry as it passes between the matching rules and the clients that receive broadcasts.
 * CreateLimitReached builds a fixed error-level entry for this machine, stamped with the current
 * time.
 */
using EWatch.Utils;
using System;

namespace EWatch.Models
{
    public class LogData
    {
        public string Name { get; set; }

        /// <summary>
        /// ホスト名
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// タイムスタンプ
        /// </summary>
        public DateTime? TimeStamp { get; set; }

        /// <summary>
        /// ソース
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// 識別コード
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// ログレベル
        /// </summary>
        public string Level { get; set; }

        public LogData()
        { 
        }

        public override string ToString()
        {
            return JsonUtil.ObjectToString(this);
        }

        /// <summary>
        /// The message warns that actions may be firing in large numbers and asks for the log to be
        /// checked; TimeStamp is local time, not UTC.
        /// </summary>
        public static LogData CreateLimitReached()
        {
            return new LogData()
            {
                HostName = Environment.MachineName,
                TimeStamp = DateTime.Now,
                Source = "EventWatch",
                Code = 0,
                Message = "アクションが大量に発生している可能性があります。ログを確認してください。",
                Level = "E"
            };
        }
    }
}
