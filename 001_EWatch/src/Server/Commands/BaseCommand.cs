/*
 * Base for commands a client sends to the server. The caller supplies the configuration, response
 * callback, network stream and client address through the setters, then calls Execute(string).
 * That method fills the subclass's properties from JSON parameters, runs Validate, then the
 * subclass's Execute. Response passes a line to the callback, or drops it if none was set.
 */
using EWatch.Utils;
using log4net;
using System;
using System.Net.Sockets;

namespace EWatch.Server.Commands
{
    public abstract class BaseCommand
    {
        protected ILog log;

        /// <summary>
        /// Returns command name.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Configuration
        /// </summary>
        protected Configuration _config;

        /// <summary>
        /// Response to client.
        /// </summary>
        private Action<string> _responseAction;

        /// <summary>
        /// NetworkStream
        /// </summary>
        protected NetworkStream _stream;

        /// <summary>
        /// Client address
        /// </summary>
        protected string _clientAddress;

        protected abstract void Execute();

        protected virtual void Validate() { }

        protected BaseCommand()
        {
            // The logger is keyed by the concrete subclass, so log lines name the actual command.
            log = LogManager.GetLogger(this.GetType());
        }

        public void SetConfig(Configuration config)
        {
            _config = config;
        }

        public void SetResponseAction(Action<string> action) 
        {
            _responseAction = action;
        }

        public void SetNetworkStream(NetworkStream stream)
        {
            _stream = stream;
        }

        public void SetClientAddress(string clientAddress) 
        {
            _clientAddress = clientAddress;
        }

        /// <summary>
        /// Null or empty parameters skip parsing and leave properties at their defaults. Validate
        /// runs first, so an override that throws stops the command before Execute.
        /// </summary>
        public void Execute(string parameters)
        {
            if (!string.IsNullOrEmpty(parameters))
            {
                var json = JsonUtil.Parse(parameters);
                // The runtime type is passed so the subclass's own members are what gets filled.
                JsonUtil.Get(json, this.GetType(), this);
            }

            this.Validate();
            this.Execute();
        }

        protected void Response(string line)
        {
            // ResponseActionがnullでないか
            if(_responseAction != null)
            {
                // The callback runs synchronously on the command's thread.
                _responseAction.Invoke(line);
            }
        }
    }
}
