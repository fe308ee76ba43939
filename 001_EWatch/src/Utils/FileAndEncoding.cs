/*
 * Splits an optional "[codepage]" prefix off a file path, so "[1252]C:\a.log" gives file
 * "C:\a.log" with code page 1252. Without a prefix the whole line is the file, read as UTF-8.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EWatch.Utils
{
    public class FileAndEncoding
    {
        public string File { get; set; }
        public Encoding Encoding { get; set; }

        public FileAndEncoding()
        {
            Encoding = Encoding.UTF8;
        }

        public static FileAndEncoding Parse(string line)
        {
            var item = new FileAndEncoding();
            item.File = line;
            Match m = Regex.Match(line, @"^(\[([0-9]+)\])?(.*)$");
            if (m.Success && !string.IsNullOrEmpty(m.Groups[2].Value))
            {
                item.Encoding = Encoding.GetEncoding(int.Parse(m.Groups[2].Value));
                item.File = m.Groups[3].Value;
            }
            return item;
        }
    }
}
