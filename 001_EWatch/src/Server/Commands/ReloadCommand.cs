/*
 * Reloads the running service through EWService.Instance.Reload and replies "completed." once that
 * call returns.
 */
using EWatch.Models;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace EWatch.Server.Commands
{
    public class ReloadCommand : BaseCommand
    {
        protected override void Execute()
        {
            EWService.Instance.Reload();
            this.Response("completed.");
        }

        public override string Name => "reload";
    }
}
