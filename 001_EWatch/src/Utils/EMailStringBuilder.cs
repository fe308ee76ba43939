/*
 * Builds e-mail header text as folded lines of at most MaxCharsInLine characters, turning any
 * piece that contains non-ASCII characters into Base64 encoded-words. AppendBase64 feeds the
 * Base64 text through AppendAscii in 4-character chunks while _encode is set. A line break inside
 * an encoded word therefore closes it with the suffix and reopens it with the prefix on the next
 * line. ToStrings flushes the pending line and returns every line; each continuation line starts
 * with a space.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EWatch.Utils
{
    public class EMailStringBuilder
    {
        private readonly List<string> _strings = new List<string>();
        private readonly StringBuilder _stringBuilder = new StringBuilder();
        bool _encode;

        public int MaxCharsInLine { get; set; }
        public string EncodePrefix { get; set; }
        public string EncodeSuffix { get; set; }
        public Encoding Encoding { get; set; }

        public EMailStringBuilder()
        {
            MaxCharsInLine = 76;
            EncodePrefix = "=?UTF-8?B?";
            EncodeSuffix = "?=";
            Encoding = new UTF8Encoding(false);
        }

        public EMailStringBuilder Append(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Matches any character outside space through DEL, so tabs and newlines also force
                // Base64.
                if (Regex.IsMatch(value, @"[^ -\u007F]"))
                {
                    AppendBase64(value);
                }
                else
                {
                    AppendAscii(value);
                }
            }
            return this;
        }

        private void AppendAscii(string value)
        {
            // The first chunk already carries the prefix, so it is not reopened. While encoding,
            // room is reserved for the suffix: with 70 characters buffered, a 4-character chunk
            // needs 70+4+2=76 and fits, but at 71 it wraps.
            bool open = _encode && !value.StartsWith(EncodePrefix);
            if (_stringBuilder.Length + value.Length + (_encode ? EncodeSuffix.Length : 0) > MaxCharsInLine)
            {
                _stringBuilder.Append(open ? EncodeSuffix : string.Empty);
                Flush();
                _stringBuilder.Append(" ");
                _stringBuilder.Append(open ? EncodePrefix : string.Empty);
            }
            _stringBuilder.Append(value);
        }
        private void AppendBase64(string value)
        {
            string base64 = Convert.ToBase64String(Encoding.GetBytes(value));

            _encode = true;
            // Base64 length is always a multiple of 4, so each chunk is a whole group and the word
            // can be split between chunks.
            for (int i = 0; i < base64.Length; i += 4)
            {
                AppendAscii(
                    (i == 0 ? EncodePrefix : string.Empty) +
                    base64.Substring(i, Math.Min(4, base64.Length - i)) +
                    (i + 4 >= base64.Length ? EncodeSuffix : string.Empty)
                );
            }
            _encode = false;
        }
        private void Flush()
        {
            if (_stringBuilder.Length > 0)
            {
                _strings.Add(_stringBuilder.ToString());
                _stringBuilder.Clear();
            }
        }

        public string[] ToStrings()
        {
            Flush();
            return _strings.ToArray();
        }
    }
}
