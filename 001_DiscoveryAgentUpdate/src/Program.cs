/*
 * Process entry point: logs a banner with the entry assembly version and base directory, then
 * hands a Service to the Windows service host. An exception escaping the host is logged as fatal
 * and rethrown.
 */
using log4net;
using System;
using System.Reflection;
using System.ServiceProcess;

namespace DiscoveryAgentUpdate
{
    static class Program
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        static void Main()
        {
            try
            {
                _log.Info("====================================================================");
                _log.Info($"Application Starts. Version: {Assembly.GetEntryAssembly()?.GetName().Version}");
                _log.Info($"Application Directory: {baseDir}");

                // ServiceBase.Run blocks until the service stops, so the finally banner marks
                // process shutdown.
                ServiceBase.Run(new Service());
            }
            catch (Exception e)
            {
                _log.Fatal("Host terminated unexpectedly", e);
                throw;
            }
            finally
            {
                _log.Info("====================================================================");
            }
        }
    }
}
