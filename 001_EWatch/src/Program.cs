/*
 * Entry point. It registers the code-page encodings, configures log4net from log4net.config next
 * to the executable, then runs the single EWService as a Windows service.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using log4net;
using log4net.Config;

namespace EWatch
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()),
                new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
            ServiceBase.Run(EWService.Instance);
        }
    }
}
