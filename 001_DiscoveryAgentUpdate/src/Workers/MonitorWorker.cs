/*
 * Keeps the agent's Windows service running. A timer fires every configured number of minutes, 2
 * by default. Each tick finds the service named by DiscoveryAgentServiceName, starts it if it is
 * stopped, then re-reads its status. The constructor creates and enables the timer, and OnStop
 * disposes it for good.
 */
using DiscoveryAgentUpdate.Services;
using log4net;
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Timer = System.Timers.Timer;

namespace DiscoveryAgentUpdate.Workers
{
    public class MonitorWorker
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Timer _timer;
        private bool _debug;
        private int _timerInterval = 2; // 2 minutes by default

        public MonitorWorker()
        {
            Initialize();
        }

        private void Initialize()
        {
            _debug = AppSettings.GetAppSettingByKey<bool>("Debug") ?? false;
            var timerValue = AppSettings.GetAppSettingByKey<int>("MonitorIntervalMinutes");
            if (timerValue == null && _debug)
            {
                _log.Info("The value of MonitorIntervalMinutes has not been set up in App.config (appSettings)");
                _log.Info($"Used the default value of MonitorIntervalMinutes - {_timerInterval} min(s)");
            }

            // Minutes become milliseconds, so the default 2 gives 120,000 ms. A configured 0 or
            // negative value makes the Interval setter throw, which fails the constructor.
            _timer = new Timer
            {
                Interval = (timerValue ?? _timerInterval) * 60 * 1000,
                Enabled = true
            };

            _timer.Elapsed += (source, e) => Worker();
        }

        private void Worker()
        {
            if (_debug)
            {
                _log.Info($"Worker running at: {DateTimeOffset.Now}");
            }

            var serviceName = AppSettings.GetAppSettingByKey("DiscoveryAgentServiceName");
            if (string.IsNullOrEmpty(serviceName))
            {
                // Without a service name this tick ends here, before any service lookup.
                throw new InvalidOperationException($"Invalid DiscoveryAgentServiceName in App.config");
            }

            // Matches the service name exactly and case-sensitively. FirstOrDefault gives null
            // when no installed service has that name.
            using (var ctl = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(serviceName)))
            {
                if (ctl == null)
                {
                    _log.Info($"The Discovery Agent has not been installed yet");
                    return;
                }

                // Only Stopped triggers Start; a service that is paused or already starting is
                // left as it is.
                if (ctl.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    _log.Info($"The Discovery Agent is stopped");
                    ctl.Start();
                }

                // The controller caches Status, so Refresh is needed to see the state after Start.
                // That state may still be StartPending, because Start does not wait.
                ctl.Refresh();
                if (_debug)
                {
                    _log.Info($"The Discovery Agent service status is now set to {ctl.Status.ToString()}");
                }
            }
        }

        #region OnStart, OnStop

        public void OnStart()
        {
            _log.Info("Start Monitor Worker");

            _timer.Start();
        }

        public void OnStop()
        {
            _log.Info("Stop Monitor Worker");

            // The timer is not recreated, so the worker cannot be started again after OnStop.
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        #endregion OnStart, OnStop
    }
}
