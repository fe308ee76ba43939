/*
 * Holds one row of an action table: filter criteria for log entries plus the actions tied to that
 * row. IsMatch tests a LogData against the criteria one at a time and returns false at the first
 * that fails. A criterion left null or empty is skipped, and so is a level or source the entry
 * itself lacks. The copy constructor and the Actions setter both build a new list, so the copy's
 * list can change without touching the source's, while the action objects themselves stay shared.
 * WhilePattern, WhileMax, TimeStart and TimeEnd are copied but not read by IsMatch.
 */
using EWatch.Utils;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EWatch.Models.Configurations
{
    /// <summary>
    /// アクションテーブル 1行
    /// </summary>
    public class ActionTable
    {
        /// <summary>
        /// ログレベル
        /// </summary>
        public string LogLevel { get; set; }

        /// <summary>
        /// ソース
        /// </summary>
        public string EventSource { get; set; }

        /// <summary>
        /// イベントID
        /// </summary>
        public int? EventId { get; set; }

        /// <summary>
        /// ホスト名
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// マッチパターン
        /// </summary>
        public string MatchPattern { get; set; }

        /// <summary>
        /// アンマッチパターン
        /// </summary>
        public string IgnorePattern { get; set; }

        /// <summary>
        /// 一致しない場合のパターン
        /// </summary>
        public string WhilePattern { get; set; }

        /// <summary>
        /// 繰返し
        /// </summary>
        public int? WhileMax { get; set; }

        /// <summary>
        /// 開始時刻
        /// </summary>
        public DateTime? TimeStart { get; set; }

        /// <summary>
        /// 終了時刻
        /// </summary>
        public DateTime? TimeEnd { get; set; }

        /// <summary>
        /// The getter hands out the internal list itself, so callers can see later AddAction calls;
        /// the setter copies the given sequence into a fresh list, and a null value makes the List
        /// constructor throw.
        /// </summary>
        public IEnumerable<EWatch.Actions.BaseAction> Actions 
        {
            get { return _actions; }
            set { _actions = new List<EWatch.Actions.BaseAction>(value); }
        }

        /// <summary>
        /// アクションリスト
        /// </summary>
        private List<EWatch.Actions.BaseAction> _actions = new List<Actions.BaseAction>();

        public ActionTable()
        {

        }

        /// <summary>
        /// An empty or null action list on the source gives this copy an empty list, never null.
        /// </summary>
        public ActionTable(ActionTable source)
        {
            this.LogLevel = source.LogLevel;
            this.EventSource = source.EventSource;
            this.EventId = source.EventId;
            this.HostName = source.HostName;
            this.MatchPattern = source.MatchPattern;
            this.IgnorePattern = source.IgnorePattern;
            this.WhilePattern = source.WhilePattern;
            this.WhileMax = source.WhileMax;
            this.TimeStart = source.TimeStart;
            this.TimeEnd = source.TimeEnd;

            List<EWatch.Actions.BaseAction> copyactions = new List<EWatch.Actions.BaseAction>();
            if(!Util.IsNullOrEmpty(source.Actions))
            {
                foreach (EWatch.Actions.BaseAction action in source.Actions)
                {
                    copyactions.Add(action);
                }
            }
            // Assigning through the setter copies copyactions once more into the private field.
            this.Actions = copyactions;
        }

        /// <summary>
        /// アクションを追加します。
        /// </summary>
        /// <param name="action"></param>
        public void AddAction(EWatch.Actions.BaseAction action)
        {
            // Appends without any check, so null or repeated actions are kept as given.
            _actions.Add(action);
        }

        /// <summary>
        /// ログデータが一致するか調べます。
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool IsMatch(LogData data)
        {
            if (data == null)
            {
                return false;
            }

            // ログレベルを比較
            if (!Util.IsNullOrEmpty(data.Level) && !Util.IsNullOrEmpty(this.LogLevel))
            {
                // The string comparison is ordinal and case-sensitive, so "e" does not match "E";
                // an entry with no level passes whatever LogLevel says.
                if (!this.LogLevel.Equals(data.Level))
                {
                    return false;
                }
            }
            // イベントIDを比較
            if (!Util.IsNullOrEmpty(data.Code) && !Util.IsNullOrEmpty(this.EventId))
            {
                // data.Code is a plain int, which Util.IsNullOrEmpty never treats as empty, so the
                // comparison runs whenever EventId has a value; with EventId 100, an entry with
                // Code 0 is rejected.
                if (this.EventId != data.Code)
                {
                    return false;
                }
            }
            // ソースを比較
            if (!Util.IsNullOrEmpty(data.Source) && !Util.IsNullOrEmpty(this.EventSource))
            {
                if (!this.EventSource.Equals(data.Source))
                {
                    return false;
                }
            }
            // コンピュータ
            if (!Util.IsNullOrEmpty(this.HostName) && 
                !this.HostName.Equals(data.HostName) &&
                !Regex.IsMatch(data.HostName, this.HostName))
            {
                // HostName is tried first as an exact string, then as a regular expression, so
                // "web\d+" accepts "web01". Unlike the checks above, an empty data.HostName is not
                // skipped, and a null one reaches Regex.IsMatch, which throws
                // ArgumentNullException.
                return false;
            }
            // メッセージ
            if (!Util.IsNullOrEmpty(this.MatchPattern))
            {
                // Regex.IsMatch searches anywhere in the message unless the pattern itself is
                // anchored with ^ or $.
                if (!Regex.IsMatch(data.Message, this.MatchPattern))
                {
                    return false;
                }
            }
            // IgnorePattern
            if (!Util.IsNullOrEmpty(this.IgnorePattern))
            {
                // Runs after MatchPattern, so a message matching both patterns is rejected.
                if (Regex.IsMatch(data.Message, this.IgnorePattern))
                {
                    return false;
                }
            }
            // A row with every criterion empty matches every non-null entry.
            return true;
        }
    }
}
