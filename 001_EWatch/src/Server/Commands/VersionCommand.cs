using EWatch.Utils;
using System.Diagnostics;
using System.Reflection;

namespace EWatch.Server.Commands
{
    public class VersionCommand : BaseCommand
    {
        protected override void Execute()
        {
            var file = Assembly.GetExecutingAssembly().Location;
            var versionInfo = FileVersionInfo.GetVersionInfo(file);

            this.Response($"version {versionInfo.FileVersion}");
        }

        public override string Name => "version";
    }
}
