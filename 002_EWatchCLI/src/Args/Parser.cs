/*
 * Fills an object's option-marked properties from an argument array and returns the remaining
 * plain arguments. GetOptions builds a lookup keyed by each option's dashed short and long names,
 * with both keys pointing to one entry. Parse walks the arguments in order against that lookup,
 * and DisplayHelp prints one line per option when -h or --help appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace EWatchCLI.Args
{
    public static class Parser
    {
        private class OptionAndProperty
        {
            public OptionAttribute Option { get; set; }
            public PropertyInfo PropertyInfo { get; set; }
        }

        private static Dictionary<string, OptionAndProperty> GetOptions(Object obj)
        {
            var result = new Dictionary<string, OptionAndProperty>();
            if (obj != null)
            {
                foreach (var property in obj.GetType().GetProperties())
                {
                    // Only the first OptionAttribute on a property is used.
                    var attributes = (OptionAttribute[])property.GetCustomAttributes(typeof(OptionAttribute), true);
                    if (attributes != null && attributes.Length > 0)
                    {
                        var optionAttr = attributes[0];
                        var optionAndProperty = new OptionAndProperty() { Option = optionAttr, PropertyInfo = property };
                        // Dictionary.Add throws on a duplicate key, so two properties sharing a
                        // name make Parse fail before any argument is read.
                        result.Add(optionAttr.GetShortName(), optionAndProperty);
                        if (optionAttr.LongName != null)
                        {
                            result.Add(optionAttr.GetLongName(), optionAndProperty);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 아규멘트들을 파싱한다.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="obj"></param>
        /// <returns>옵션이 아닌 아규멘트들을 반환한다.</returns>
        public static string[] Parse(string[] args, Object obj)
        {
            var list = new List<string>();
            var options = GetOptions(obj);
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.IsNullOrEmpty(arg)) continue;

                if (options.ContainsKey(arg))
                {
                    var optionAndProperty = options[arg];
                    object value;
                    if (optionAndProperty.Option.HasArg)
                    {
                        // An option with a value consumes the next argument; for example, "-s
                        // host:80" sets Host to "host:80" and moves i past it. If the option is
                        // the last argument, an exception is raised.
                        if (i + 1 >= args.Length)
                        {
                            throw new Exception(string.Format("argument is not exist : {0}", arg));
                        }
                        value = args[++i];
                    }
                    else
                    {
                        // Flags are set to true, which Convert.ChangeType can turn into a bool or
                        // a string.
                        value = true;
                    }

                    try
                    {
                        // If conversion or the setter throws, the exception is ignored and the
                        // property keeps its previous value.
                        optionAndProperty.PropertyInfo.SetValue(obj, Convert.ChangeType(value, optionAndProperty.PropertyInfo.PropertyType));
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // Help is checked only for arguments missing from the lookup; returning null
                    // tells the caller to stop.
                    if (arg == "-h" || arg == "--help")
                    {
                        DisplayHelp(options);
                        return null;
                    }
                    // Any other argument starting with a dash is rejected, so a plain argument
                    // that starts with "-" cannot be passed through.
                    if (arg.StartsWith("-", StringComparison.Ordinal))
                    {
                        throw new Exception(string.Format("unknown option : {0}", arg));
                    }
                    list.Add(arg);
                }
            }
            return list.ToArray();
        }

        private static void DisplayHelp(Dictionary<string, OptionAndProperty> optionsAndProperties)
        {
            // Distinct removes the second entry that an option with a long name has in the lookup.
            optionsAndProperties.Values.Select(x => x.Option).Distinct().OrderBy(x => x.ShortName).ToList().ForEach(x =>
            {
                var sb = new StringBuilder();
                sb.Append(x.GetShortName());
                var longName = x.GetLongName();
                if (longName != null)
                {
                    sb.AppendFormat(",{0}", longName);
                }
                if (x.HasArg)
                {
                    sb.AppendFormat(" {0}", x.ArgName ?? "arg");
                }

                sb.Append("\t");
                sb.Append(x.Description ?? string.Empty);

                Console.Out.WriteLine(sb);
            });
        }
    }
}
