/*
 * Keeps the agent up to date: every configured number of minutes, 360 by default, Worker checks
 * that the agent's service is installed. It then reads CompanyId from the agent's config file and
 * the product version of its executable, and asks the update API whether to upgrade. On upgradeNow
 * it downloads the installer to the temp folder and accepts it only if the MD5 matches and the
 * signature check passes. It then runs the installer silently, waits for it and deletes it. The
 * agent version decides between an Inno Setup EXE and an MSI run through msiexec.
 */
using DiscoveryAgentUpdate.Models;
using DiscoveryAgentUpdate.Services;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Timer = System.Timers.Timer;

namespace DiscoveryAgentUpdate.Workers
{
    public class UpdateWorker
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Timer _timer;
        private bool _debug;
        private int _timerInterval = 360; // 6 hours by default

        public UpdateWorker()
        {
            Initialize();
        }

        private void Initialize()
        {
            _debug = AppSettings.GetAppSettingByKey<bool>("Debug") ?? false;
            var timerValue = AppSettings.GetAppSettingByKey<int>("UpdateIntervalMinutes");
            if (timerValue == null && _debug)
            {
                _log.Info("The value of UpdateIntervalMinutes has not been set up in App.config (appSettings)");
                _log.Info($"Used the default value of UpdateIntervalMinutes - {_timerInterval} min(s)");
            }

            // 360 minutes become 21,600,000 ms. Enabled = true starts counting at construction,
            // and a value of 0 or less makes the Interval setter throw.
            _timer = new Timer
            {
                Interval = (timerValue ?? _timerInterval) * 60 * 1000,
                Enabled = true
            };

            // Elapsed is raised on a thread-pool thread every interval, whether or not the
            // previous Worker call, which waits for the installer, has returned.
            _timer.Elapsed += (source, e) => Worker();
        }

        /// <summary>
        /// Streams the body from signedUrl into a fixed file name in the temp folder and returns
        /// its path. FileMode.Create overwrites a file left by an earlier run, and checking the
        /// file is left to IsFileValid.
        /// </summary>
        private string DownloadDiscoveryAgent(UpdateAgentResponse responseUpdateAgent, string savedFileName)
        {
            string tempPath = Path.GetTempPath();
            string tempFilePath = Path.Combine(tempPath, savedFileName);
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            using (var httpClient = new HttpClient())
            {
                using (var response = httpClient.GetAsync(responseUpdateAgent.signedUrl).Result)
                {
                    using (var streamToReadFrom = response.Content.ReadAsStreamAsync().Result)
                    using (var streamToWriteTo = File.Open(tempFilePath, FileMode.Create))
                    {
                        // Wait() makes the copy finish before the streams are disposed, so the
                        // file is complete and closed when its path is returned.
                        streamToReadFrom.CopyToAsync(streamToWriteTo).Wait();
                    }
                }
            }

            return tempFilePath;
        }

        /// <summary>
        /// Returns 32 uppercase hex digits. BitConverter gives "0A-FF-..." and removing the dashes
        /// gives "0AFF...".
        /// </summary>
        private string CheckMD5(string msiPathName)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(msiPathName))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// Drops every double quote and whitespace character so the key stays one token on the
        /// installer command line: 'ab c"d' becomes 'abcd', and null gives an empty string.
        /// </summary>
        private static string SanitizeArgument(string value)
        {
            return string.IsNullOrEmpty(value)
                ? string.Empty
                : new string(value.Where(c => c != '"' && !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Runs the EXE hidden with silent flags and the license key, and blocks until it exits.
        /// The exit code is only logged, and a missing file is skipped, both visible only in debug
        /// mode.
        /// </summary>
        private void UpdateDiscoveryAgentInnosetup(string exePath, string licenseKey)
        {
            if (File.Exists(exePath))
            {
                if (_debug)
                {
                    var isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                    _log.Info($"Has the Update Worker the Admin Roles: {isAdmin}");
                }

                using (Process p = new Process())
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.FileName = exePath;
                    psi.Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /extensionKey=" + SanitizeArgument(licenseKey);
                    p.StartInfo = psi;
                    p.Start();
                    // Waiting here keeps Worker from deleting the installer while it still runs.
                    p.WaitForExit();

                    if (_debug)
                    {
                        _log.Info($"Update Process Exit Code: {p.ExitCode}");
                        _log.Info($"The Discovery Agent has been installed. Path: {exePath}");
                    }
                }
            }
            else
            {
                if (_debug)
                {
                    _log.Info("The Discovery Agent MSI does not exist - " + exePath);
                }
            }
        }

        /// <summary>
        /// Passes the silent flags and the key to the packaged setup through the WRAPPED_ARGUMENTS
        /// property, while /qn keeps msiexec itself without UI.
        /// </summary>
        private void UpdateDiscoveryAgent(string msiPathName, string licenseKey)
        {
            // Note the bug in Windows Installer (Darwin) that prevents silent installs - need WRAPPED_ARGUMENTS

            if (File.Exists(msiPathName))
            {
                if (_debug)
                {
                    var isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                    _log.Info($"Has the Update Worker the Admin Roles: {isAdmin}");
                }

                using (Process p = new Process())
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.FileName = "msiexec";
                    // For key "AB 12" this gives /i "<temp>\DiscoveryAgentSetup.msi"
                    // WRAPPED_ARGUMENTS="/VERYSILENT /SUPPRESSMSGBOXES /extensionKey=AB12" /qn.
                    // The path is quoted so spaces in it survive.
                    psi.Arguments = "/i \"" + msiPathName + "\" WRAPPED_ARGUMENTS=\"/VERYSILENT /SUPPRESSMSGBOXES /extensionKey=" + SanitizeArgument(licenseKey) + "\" /qn";
                    p.StartInfo = psi;
                    p.Start();
                    p.WaitForExit();

                    if (_debug)
                    {
                        _log.Info($"Update Process Exit Code: {p.ExitCode}");
                        _log.Info($"The Discovery Agent has been installed. Path: {msiPathName}");
                    }
                }
            }
            else
            {
                if (_debug)
                {
                    _log.Info($"The Discovery Agent MSI does not exist - {msiPathName}");
                }
            }
        }

        private void DeleteInstallerFile(string filepath)
        {
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
                if (_debug)
                {
                    _log.Info($"The downloaded Discovery Agent Setup file has been deleted - Path: {filepath}");
                }
            }
            else
            {
                if (_debug)
                {
                    _log.Info($"The downloaded Discovery Agent Setup file does not exist - {filepath}");
                }
            }
        }

        private void Worker()
        {
            if (_debug)
            {
                _log.Info($"Worker running at: {DateTimeOffset.Now}");
            }

            // A missing setting gives null. Equals(null) is false for every service, so the agent
            // is then reported as not installed.
            var serviceName = AppSettings.GetAppSettingByKey("DiscoveryAgentServiceName");
            using (var ctl = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(serviceName)))
            {
                if (ctl == null)
                {
                    _log.Info($"The Discovery Agent has not been installed yet");
                    return;
                }

                #region Check Update

                // 1. Get CompanyId (LicenseKey) and AgentVersion from the Discovery (BrowserAgent.exe.Config) Config and Properties

                string exePathName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "browser_agent", "BrowserAgent.exe");
                // Looks for the agent in browser_agent beside the service's base folder, with its
                // settings in the exe name plus ".Config". A missing config gives an empty
                // dictionary, so companyId stays null.
                var dicConfigs = AppSettings.GetAgentAppSettings(exePathName + ".Config");

                string companyId;
                dicConfigs.TryGetValue("CompanyId", out companyId);

                // GetVersionInfo throws if the exe is missing, which ends this run.
                var assemblyProductVersion = FileVersionInfo.GetVersionInfo(exePathName).ProductVersion;

                // Stops only when both values are missing; with one present, the request is still
                // sent with the other as null.
                if (string.IsNullOrEmpty(companyId) && string.IsNullOrEmpty(assemblyProductVersion))
                {
                    _log.Info($"None CompanyId or none Product Version information.");
                    return;
                }

                // 2. Call Update API and get response (Version and Url)
                var request = new UpdateAgentRequest
                {
                    deviceName = "Windows",
                    agentVersion = assemblyProductVersion,
                    licenseKey = companyId
                };

                // A failed call yields upgradeNow false, so nothing below runs.
                var responseUpdateAgent = AgentUpdateAPI.GetUpdateDiscoveryAgent(request);
                _log.Info($"upgradeNow received: {responseUpdateAgent.upgradeNow}");

                if (responseUpdateAgent.upgradeNow)
                {
                    // An agent version that can't be read is taken as a current agent.
                    if (!Version.TryParse(assemblyProductVersion, out var agentVersion) || agentVersion > new Version("1.2.5.0"))
                    {
                        _log.Info("upgrade using EXE");
                        // 3. Download the Discovery Agent from the response URL
                        var downloadPathName = DownloadDiscoveryAgent(responseUpdateAgent, "DiscoveryAgentSetup.exe");
                        // Installation and deletion run only after validation passes. A rejected
                        // file stays in the temp folder until the next download overwrites it.
                        if (IsFileValid(downloadPathName, responseUpdateAgent.md5Checksum))
                        {
                            // 4. Update the Discovery Agent by launching the EXE
                            UpdateDiscoveryAgentInnosetup(downloadPathName, companyId);

                            // 5. Delete the Discovery Agent Setup EXE
                            DeleteInstallerFile(downloadPathName);
                        }
                    }
                    else
                    {
                        _log.Info("upgrade using MSI");
                        // 3. Download the Discovery Agent from the response URL
                        var downloadPathName = DownloadDiscoveryAgent(responseUpdateAgent, "DiscoveryAgentSetup.msi");
                        if (IsFileValid(downloadPathName, responseUpdateAgent.md5Checksum))
                        {

                            // 4. Update the Discovery Agent by launching the MSI
                            UpdateDiscoveryAgent(downloadPathName, companyId);

                            // 5. Delete the Discovery Agent Setup MSI
                            DeleteInstallerFile(downloadPathName);
                        }
                    }
                }
                #endregion Check Update
            }
        }

        /// <summary>
        /// True only when IsSigned accepts the file and its MD5 equals the received checksum,
        /// ignoring case. A null checksum, a missing file or any exception gives false.
        /// </summary>
        private bool IsFileValid(string filePath, string md5ChecksumReceived)
        {
            try
            {
                var md5ChecksumCalculated = CheckMD5(filePath);
                _log.Info($"Downloaded file checksum: {md5ChecksumCalculated}");
                // The signature is checked first, and the checksum is compared only if it passes.
                // The calculated MD5 has already been logged either way.
                if (MSICertification.IsSigned(filePath) && md5ChecksumCalculated.Equals(md5ChecksumReceived, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                _log.Warn("File integrity validation failed");
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to Validate the file. Exception: {ex}");
            }

            return false;
        }

        #region OnStart, OnStop, GetConfigFilePath

        public void OnStart()
        {
            _log.Info("Start Update Worker");

            _timer.Start();
        }

        /// <summary>
        /// The timer is disposed and set to null, not recreated, so a stopped worker cannot start
        /// again.
        /// </summary>
        public void OnStop()
        {
            _log.Info("Stop Update Worker");

            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        private string GetConfigFilePath()
        {
            return string.Empty;
        }

        #endregion OnStart, OnStop, GetConfigFilePath
    }
}
