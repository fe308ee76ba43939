/*
 * Runs an action for a log event, records the run, and skips the action once a per-period call
 * count is exceeded. ExecuteStart is the entry point. It logs the call through ActionLogger, then
 * checks IsLimited while holding a lock on the shared limit state. It then calls the subclass's
 * Execute, either with the event or, once per limited stretch, with a limit-reached event.
 * ActionLimit turns the "times/periodSec" setting into that state and back, and equality and
 * hashing compare public property values read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using EWatch.Models;
using EWatch.Utils;
using log4net;
using Newtonsoft.Json;

namespace EWatch.Actions;

/// <summary>
/// Base class for actions executed on log events, with optional rate limiting.
/// </summary>
public abstract class BaseAction
{
    protected ILog log;

    private string _name;

    /// <summary>
    /// Set once the limit-reached event has been sent, so it is sent only once until a call is
    /// allowed again.
    /// </summary>
    private bool _limitNotified;

    private readonly ActionLimits _actionLimit = new ActionLimits();

    public abstract bool Validate();

    public abstract void Execute(LogData data);

    /// <summary>
    /// Limit in the form "times/periodSec", or null when no limit is set.
    /// </summary>
    public string ActionLimit
    {
        get
        {
            if (!_actionLimit.PeriodSec.HasValue || !_actionLimit.Times.HasValue)
            {
                return null;
            }
            return string.Format("{0}/{1}", _actionLimit.Times, _actionLimit.PeriodSec);
        }
        set
        {
            // Any assignment also resets the window and count. A value without a match leaves no
            // limit. The pattern is not anchored, so "x5/60y" gives 5 times per 60 seconds.
            _actionLimit.Clear();
            if (value != null)
            {
                Match match = Regex.Match(value, "([0-9]+)/([0-9]+)");
                if (match.Success)
                {
                    _actionLimit.Times = Util.StringToInt(match.Groups[1].Value);
                    _actionLimit.PeriodSec = Util.StringToInt(match.Groups[2].Value);
                }
            }
        }
    }

    protected BaseAction()
    {
        log = LogManager.GetLogger(GetType().FullName);
    }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }

    public void ExecuteStart(object param)
    {
        try
        {
            log.Debug("start");
            ActionLogger.Info(GetName(), (LogData)param);
            // The lock makes the check-and-count in IsLimited atomic across overlapping runs.
            // Execute itself runs outside the lock.
            lock (_actionLimit)
            {
                if (IsLimited())
                {
                    if (!_limitNotified)
                    {
                        _limitNotified = true;
                        Execute(LogData.CreateLimitReached());
                    }
                    return;
                }
                _limitNotified = false;
            }
            Execute((LogData)param);
        }
        catch (Exception ex)
        {
            ActionLogger.Error(GetName(), ex.Message, (LogData)param);
            log.Error("Action Error", ex);
        }
        finally
        {
            log.Debug("end");
        }
    }

    public Dictionary<string, object> GetProperties()
    {
        Dictionary<string, object> properties = new Dictionary<string, object>();
        foreach (PropertyInfo property in GetType().GetProperties())
        {
            properties.Add(property.Name, property.GetValue(this, null));
        }
        return properties;
    }

    public string GetName()
    {
        try
        {
            // GetField looks for a public field named Name on the concrete type. If there is none,
            // the resulting exception is swallowed and null is returned, as it is for a non-string
            // value.
            object value = GetType().GetField("Name").GetValue(this);
            if (value is string name)
            {
                return name;
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    public string GetActionName()
    {
        return _name;
    }

    public void SetActionName(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Uses a fixed window. For example, with Times 3 and PeriodSec 60, calls 1 to 3 within 60
    /// seconds of Started pass and call 4 onward returns true. The first call after the window ends
    /// opens a new one with count 1.
    /// </summary>
    public bool IsLimited()
    {
        if (!_actionLimit.PeriodSec.HasValue && !_actionLimit.Times.HasValue)
        {
            return false;
        }

        DateTime now = DateTime.Now;
        // Started begins at DateTime.MinValue, so the first call always falls past periodEnd and
        // opens a window.
        DateTime periodEnd = _actionLimit.Started.AddSeconds(_actionLimit.PeriodSec.Value);
        if (periodEnd.CompareTo(now) > 0)
        {
            _actionLimit.Count++;
            return _actionLimit.Count > _actionLimit.Times;
        }

        _actionLimit.Started = now;
        _actionLimit.Count = 1;
        return false;
    }

    public override bool Equals(object obj)
    {
        BaseAction other = obj as BaseAction;
        if (other == null)
        {
            return false;
        }
        if (!GetType().Equals(other.GetType()))
        {
            return false;
        }
        Dictionary<string, object> properties = GetProperties();
        Dictionary<string, object> otherProperties = other.GetProperties();
        // Both objects have the same runtime type, so their reflected property keys match. The
        // ActionLimit property is included in the comparison.
        foreach (string key in properties.Keys)
        {
            if (!object.Equals(properties[key], otherProperties[key]))
            {
                return false;
            }
        }
        return true;
    }

    public override int GetHashCode()
    {
        int hash = 0;
        Dictionary<string, object> properties = GetProperties();
        foreach (string key in properties.Keys)
        {
            object value = properties[key];
            if (value != null)
            {
                // Summing makes the result independent of property order. Overflow wraps in C#'s
                // default unchecked context.
                hash += 7009933 * value.GetHashCode();
            }
        }
        return hash;
    }

    /// <summary>
    /// Mutable window state shared by ActionLimit and IsLimited. The setter fills PeriodSec and
    /// Times together or leaves both null, which means no limit.
    /// </summary>
    public class ActionLimits
    {
        public int? PeriodSec { get; set; }

        public int? Times { get; set; }

        public DateTime Started { get; set; }

        public int Count { get; set; }

        public ActionLimits()
        {
            Clear();
        }

        public void Clear()
        {
            PeriodSec = null;
            Times = null;
            Started = DateTime.MinValue;
            Count = 0;
        }
    }
}
