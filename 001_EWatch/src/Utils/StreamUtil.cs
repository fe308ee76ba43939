using System.IO;
using System.Text;

namespace EWatch.Utils
{
    public static class StreamUtil
    {
        /// <summary>
        /// Reads the bytes up to \n as UTF-8, \r dropped; null at the end of the stream when nothing was read.
        /// </summary>
        public static string ReadLine(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                int data;
                while ((data = stream.ReadByte()) != -1 && data != '\n')
                {
                    memory.WriteByte((byte)data);
                }
                if (data == -1 && memory.Length == 0)
                {
                    return null;
                }
                return Encoding.UTF8.GetString(memory.ToArray()).Replace("\r", "");
            }
        }
    }
}
