/*
 * Process-wide singleton that tracks connected client streams and broadcasts log entries to them.
 * Each stream is a key in a ConcurrentDictionary mapped to the client's name, so adding, removing
 * and sending can happen on different threads. Send writes each entry as one line of JSON to every
 * registered stream and drops any stream whose write fails.
 */
using EWatch.Models;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace EWatch.Server
{
    public sealed class LogSender
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private ILog log = LogManager.GetLogger(typeof(LogSender));

        /// <summary>
        /// NetworkStreams.
        /// </summary>
        private readonly ConcurrentDictionary<NetworkStream, string> streams = new ConcurrentDictionary<NetworkStream, string>();

        private LogSender() { }
        /// <summary>
        /// Created eagerly when the type initializes, so all static methods share one dictionary.
        /// </summary>
        private static readonly LogSender instance = new LogSender();
        public static LogSender Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// ストリームを追加します。
        /// </summary>
        /// <param name="name">ストリーム名称</param>
        /// <param name="stream">ストリーム</param>
        /// <exception cref="Exception"></exception>
        public static void AddClient(string name, NetworkStream stream)
        {
            // A null or empty name or a null stream is silently ignored, but registering the same
            // stream twice throws.
            if (!string.IsNullOrEmpty(name) && stream != null)
            {
                if (!Instance.streams.TryAdd(stream, name))
                {
                    throw new Exception("Cannot add stream dictionary.");
                }
            }
        }

        /// <summary>
        /// ストリームを削除します。
        /// </summary>
        /// <param name="stream">ストリーム</param>
        /// <exception cref="Exception"></exception>
        public static void RemoveClient(NetworkStream stream)
        {
            // Throws when the stream is not registered, for example after Send has already dropped
            // it.
            if (!Instance.streams.TryRemove(stream, out var _))
            {
                throw new Exception("Cannot remove stream dictionary.");
            }
        }

        /// <summary>
        /// 登録されているストリームにログを送信します。
        /// </summary>
        /// <param name="logData">ログ</param>
        public static void Send(LogData logData)
        {
            if (logData != null)
            {
                // Keys is a snapshot, so TryGetValue checks again in case another thread removed
                // the stream meanwhile.
                foreach (var stream in Instance.streams.Keys)
                {
                    if (Instance.streams.TryGetValue(stream, out var clientName))
                    {
                        JObject json = new JObject();
                        json.Add("LogData", JObject.FromObject(logData));

                        // Each entry is sent as compact JSON plus "\n", like {"LogData":{...}}, so
                        // clients can split the stream into entries by line.
                        byte[] strBytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None) + "\n");
                        try
                        {
                            stream.Write(strBytes, 0, strBytes.Length);
                            stream.Flush();
                        }
                        catch (Exception exp)
                        {
                            Instance.log.Debug("Send error.", exp);
                            Instance.log.InfoFormat("Send error. : {0}", clientName);
                            // Unlike RemoveClient this removal never throws; the stream is dropped
                            // from the list but not closed here.
                            Instance.streams.TryRemove(stream, out _);
                        }
                    }
                }
            }
        }
    }
}
