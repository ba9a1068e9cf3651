/*
 * Windows service shell whose constructor builds a monitor worker and an update worker, so each
 * reads its configuration and creates its timer before the host starts the service. OnStart and
 * OnStop forward to both workers, monitor first, then update.
 */
using DiscoveryAgentUpdate.Workers;
using log4net;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;

namespace DiscoveryAgentUpdate
{
    public class Service : ServiceBase
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private MonitorWorker _monitorWorker;
        private UpdateWorker _updateWorker;
        private IContainer components;

        public Service()
        {
            InitializeComponent();
            InitializeWorkers();
        }

        private void InitializeWorkers()
        {
            _monitorWorker = new MonitorWorker();
            _updateWorker = new UpdateWorker();
        }

        protected override void OnStart(string[] args)
        {
            _monitorWorker.OnStart();
            _updateWorker.OnStart();
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            _monitorWorker.OnStop();
            _updateWorker.OnStop();
            base.OnStop();
        }

        /// <summary>
        /// Only the component container is disposed here; the workers' timers are released in their
        /// OnStop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
