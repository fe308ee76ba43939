/*
 * Sends the non-option arguments as one line of text to a TCP server and prints the reply. Main
 * lets Parser set the server through the Host property. Execute then connects to the host's first
 * IPv4 address, writes the command, and reads reply lines until it gets an empty line or the
 * stream ends. Lines containing "[error]" are collected and thrown together, and Main turns any
 * exception into exit code 9.
 */
using EWatchCLI.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace EWatchCLI
{
    internal class Program
    {
        /// <summary>
        /// These defaults apply when no -s option is given.
        /// </summary>
        string host = "127.0.0.1";
        int port = 31301;

        [Option("s", LongName = "server", HasArg = true, ArgName = "hostname[:port]", Description = "Specify server host and port number.")]
        public string Host
        {
            set
            {
                if (value != null)
                {
                    // "example.com:8080" sets both the host and the port, while a value with no
                    // colon changes only the host. An unparsable port becomes 0, because TryParse
                    // writes 0 when it fails.
                    var address = value.Split(':');
                    host = address[0];
                    if (address.Length == 2)
                    {
                        int.TryParse(address[1], out port);
                    }
                }
            }
            get
            {
                return string.Join(':', host, port);
            }
        }

        public static void Main(string[] args)
        {
            try
            {
                var options = new Program();
                var parameters = Parser.Parse(args, options);
                if (parameters == null)
                {
                    // Exit code 1 follows a help request.
                    Environment.Exit(1);
                }
                options.Execute(parameters);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                Environment.Exit(9);
            }
        }

        void Execute(string[] commandLine)
        {
            var errors = new List<string>();
            var commandData = Encoding.UTF8.GetBytes(string.Join(' ', commandLine) + "\r\n");
            var client = new TcpClient();
            var addresses = Dns.GetHostAddresses(host);
            if (addresses.Length > 0)
            {
                foreach (var address in addresses)
                {
                    // Only IPv4 addresses are tried, and the method returns after the first one.
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        client.Connect(new IPEndPoint(address, port));
                        var stream = client.GetStream();
                        stream.Write(commandData, 0, commandData.Length);
                        stream.Flush();
                        if (stream.CanRead)
                        {
                            string readLine;
                            // An empty line also ends reading, so a blank line from the server
                            // stops the output.
                            while (!string.IsNullOrEmpty(readLine = ReadLine(stream)))
                            {
                                // The match ignores case, and error lines are held back from
                                // output until the connection closes.
                                if (readLine.ToLower().Contains("[error]"))
                                {
                                    errors.Add(readLine);
                                }
                                else
                                {
                                    Console.Out.WriteLine(readLine);
                                }
                            }
                        }
                        client.Close();
                        if (errors.Count > 0)
                        {
                            throw new Exception(string.Join('\n', errors.ToArray()));
                        }
                        return;
                    }
                }
            }
            throw new Exception("Invalid destination address");
        }

        string ReadLine(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                while (true)
                {
                    var data = stream.ReadByte();
                    if (data == -1) break;
                    // Reading stops at LF (10), and carriage returns are removed later, so both LF
                    // and CRLF endings work.
                    var c = data & 0xFF;
                    if (c == 10) break;
                    memory.WriteByte((byte)c);
                }
                return Encoding.UTF8.GetString(memory.ToArray()).Replace("\r", "");
            }
        }
    }
}
