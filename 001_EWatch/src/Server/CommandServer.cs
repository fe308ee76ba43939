/*
 * Accepts TCP connections on all interfaces on a background thread and serves each connection on
 * its own background thread. The first line is split at its first space into a command name and an
 * optional argument. The name selects the BaseCommand subclass whose Name matches; that command
 * gets the current configuration, a reply writer, the stream and the client address before Execute
 * runs. Errors are logged and, where still possible, answered with a line starting with "[error]".
 * The connection closes after one command.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using EWatch.Server.Commands;
using EWatch.Utils;
using log4net;

namespace EWatch.Server
{
    /// <summary>
    /// Listens for EWatchCLI: one command line per connection, answered by the command of that name.
    /// </summary>
    public class CommandServer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CommandServer));
        private readonly TcpListener _listener;

        public CommandServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            _listener.Start();
            log.InfoFormat("listening on {0}", _listener.LocalEndpoint);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // After Stop stops the listener, this call throws, and the return below ends
                    // the accept thread.
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Action<string> response = line =>
                {
                    byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                    stream.Write(data, 0, data.Length);
                };
                try
                {
                    // For example, "abc def ghi" splits into "abc" and "def ghi", while "abc"
                    // alone gives no argument (null). An empty or missing line gives the name "",
                    // which CreateCommand rejects unless some command's Name is "".
                    string[] line = (StreamUtil.ReadLine(stream) ?? string.Empty).Split(' ', 2);
                    log.InfoFormat("{0} from {1}", line[0], client.Client.RemoteEndPoint);
                    BaseCommand command = CreateCommand(line[0]);
                    // The configuration is read when the command arrives, so commands sent after a
                    // Reload see the new one.
                    command.SetConfig(EWService.Instance.Configuration);
                    command.SetResponseAction(response);
                    command.SetNetworkStream(stream);
                    command.SetClientAddress(client.Client.RemoteEndPoint.ToString());
                    command.Execute(line.Length > 1 ? line[1] : null);
                }
                catch (Exception e)
                {
                    log.Error("command error", e);
                    try
                    {
                        response("[error] " + e.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static BaseCommand CreateCommand(string name)
        {
            // Each call instantiates every concrete subclass just to read its Name, so each
            // subclass needs a public parameterless constructor. If two subclasses share a name,
            // the first in GetTypes order wins.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes().Where(x => x.IsSubclassOf(typeof(BaseCommand)) && !x.IsAbstract))
            {
                var command = (BaseCommand)Activator.CreateInstance(type);
                if (command.Name == name)
                {
                    return command;
                }
            }
            throw new Exception("unknown command: " + name);
        }
    }
}
