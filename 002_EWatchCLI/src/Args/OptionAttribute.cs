/*
 * Marks a property as a command-line option and builds the "-x" and "--name" forms that arguments
 * are compared with; Parser reads these settings to fill the property and print help.
 */
using System;

namespace EWatchCLI.Args
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public string ShortName { set; get; }   //  -V
        public string LongName { set; get; }    //  -- verbose
        public bool IsRequired { set; get; }

        public bool HasArg { set; get; }
        public string ArgName { set; get; }
        public string Description { set; get; }

        public OptionAttribute(string shortName)
        {
            ShortName = shortName;
        }

        public string GetShortName()
        {
            return "-" + ShortName;
        }

        public string GetLongName()
        {
            // With no long name this returns null, so IsMatch compares only against the short
            // form.
            if (string.IsNullOrEmpty(LongName)) return null;
            return "--" + LongName;
        }

        public bool IsMatch(string arg)
        {
            return !string.IsNullOrEmpty(arg) && (arg == GetShortName() || arg == GetLongName());
        }
    }
}
