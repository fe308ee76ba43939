/*
 * Registers the client's stream with LogSender so it receives broadcast log entries, then holds
 * the connection open by reading lines until the client sends "close" or the stream ends. A read
 * timeout, which arrives as an exception wrapping a SocketException with TimedOut, just starts the
 * next read. Any other failure ends the command.
 */
using EWatch.Models;
using log4net;
using System;
using System.Net.Sockets;
using System.Linq;
using EWatch.Utils;

namespace EWatch.Server.Commands
{
    public class ReceiveCommand : BaseCommand
    {
        protected override void Execute()
        {
            // 登録
            LogSender.AddClient(_clientAddress, _stream);

            // メイン
            while (true)
            {
                try
                {
                    // Lines are read only to detect the end; any text other than "close" in any
                    // letter case, such as "CLOSE", is ignored.
                    string line = StreamUtil.ReadLine(_stream);
                    if(line == null || line.ToLower().Equals("close"))
                    {
                        log.InfoFormat("Close {0}", _clientAddress);
                        // If Send has already dropped this stream after a failed write,
                        // RemoveClient throws, and the general catch below logs it and leaves the
                        // loop.
                        LogSender.RemoveClient(_stream);
                        break;
                    }
                }
                catch (ObjectDisposedException)
                {
                    log.InfoFormat("Disconnected from {0}", _clientAddress);
                    LogSender.RemoveClient(_stream);
                    break;
                }
                catch (Exception exp)
                {
                    // Only a timeout wrapped as the inner exception counts as retryable; a bare
                    // SocketException falls through to the error path.
                    var socketExp = exp.InnerException as SocketException;
                    if (socketExp != null && socketExp.SocketErrorCode == SocketError.TimedOut)
                    {
                        continue;
                    }

                    // This path leaves the stream registered; a later failed Send is what removes
                    // it.
                    log.ErrorFormat("Disconnect from {0} : {1}",
                        _clientAddress, exp.Message);
                    break;
                }
            }
        }

        public override string Name => "receive";

        public ReceiveCommand() { }
    }
}
