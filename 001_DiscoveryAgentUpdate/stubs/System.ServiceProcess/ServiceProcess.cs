// Stand-in for Windows' Service Control Manager (System.ServiceProcess), used off Windows.
// Run hosts one service in the console until Ctrl+C. The installed services are the files in
// the folder named by the SERVICES_DIR environment variable: one file a service, named after it,
// holding its status word (Stopped, Running, ...).
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        Running,
        Paused
    }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Starts the service, blocks until Ctrl+C, then stops it.
        /// </summary>
        public static void Run(ServiceBase service)
        {
            using (var stopped = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                service.OnStart(new string[0]);
                stopped.WaitOne();
                service.OnStop();
            }
        }
    }

    public class ServiceController : Component
    {
        private readonly string _path;

        private ServiceController(string path)
        {
            _path = path;
            ServiceName = Path.GetFileName(path);
            Refresh();
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            var folder = Environment.GetEnvironmentVariable("SERVICES_DIR");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return new ServiceController[0];
            }

            return Directory.GetFiles(folder).Select(f => new ServiceController(f)).ToArray();
        }

        public void Start()
        {
            File.WriteAllText(_path, ServiceControllerStatus.Running.ToString());
        }

        public void Refresh()
        {
            Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(_path).Trim());
        }
    }
}
