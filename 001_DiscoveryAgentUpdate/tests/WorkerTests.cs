/*
 * Runs one timer tick of a named worker against a fake environment and checks what it logs and
 * does. Each Tick writes worker.config with the service name and update URL, starts a fresh
 * AppDomain that uses it, and gets the tick's log4net messages back through a WorkerHost proxy.
 * Serve lays out an installed agent, marks its service Running and starts a listener on port 5081
 * that answers every POST with a fixed upgrade offer and every GET with the setup bytes. Services
 * are files under SERVICES_DIR, and any setup the worker runs appends its command line to
 * installs.log in the temp folder, so tests read both files to see effects.
 */
using DiscoveryAgentUpdate.Workers;
using log4net;
using log4net.Appender;
using log4net.Config;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace DiscoveryAgentUpdate.Tests
{
    /// <summary>
    /// Runs one tick of a worker's timer callback in an AppDomain of its own, so that each tick reads
    /// the settings it is given; returns what the tick logged.
    /// </summary>
    public class WorkerHost : MarshalByRefObject
    {
        public string[] Tick(string workerName)
        {
            var memory = new MemoryAppender();
            // Configures log4net only for the worker assembly's repository in this AppDomain, so
            // the memory appender sees just this tick's messages.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(MonitorWorker).Assembly), memory);
            var type = typeof(MonitorWorker).Assembly.GetType("DiscoveryAgentUpdate.Workers." + workerName);
            try
            {
                // Worker is a private parameterless instance method; a new instance is made with
                // the type's parameterless constructor and the method is called once.
                type.GetMethod("Worker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Activator.CreateInstance(type), null);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps what Worker throws; rethrowing the inner exception keeps its
                // type and stack, so Assert.Throws in the calling domain sees, for example,
                // InvalidOperationException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }

            // A plain string array goes back across the AppDomain boundary, where log event
            // objects would not be needed.
            return memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
        }
    }

    public class WorkerTests : IDisposable
    {
        private const string UpdateUrl = "http://localhost:5081/update";
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Stubs = Path.Combine(BaseDir, "stubs");
        private static readonly string Services = Path.Combine(BaseDir, "services");
        private static readonly string AgentService = Path.Combine(Services, "DiscoveryAgent");
        private static readonly string Installs = Path.Combine(Path.GetTempPath(), "installs.log");
        private readonly HttpListener _updateServer = new HttpListener();

        static WorkerTests()
        {
            // Environment variables belong to the process, so the AppDomains made per tick and the
            // programs they start see both values; putting stubs first on PATH makes programs
            // started by name resolve there first.
            Environment.SetEnvironmentVariable("SERVICES_DIR", Services);
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty services
        /// folder and no installs.log; File.Delete does not throw when the file is absent.
        /// </summary>
        public WorkerTests()
        {
            if (Directory.Exists(Services))
            {
                Directory.Delete(Services, true);
            }
            Directory.CreateDirectory(Services);
            File.Delete(Installs);
        }

        public void Dispose()
        {
            // Frees port 5081 so the next test's Serve can bind it again.
            _updateServer.Close();
        }

        private static string[] Tick(string workerName, string serviceName = "DiscoveryAgent", string updateUrl = UpdateUrl)
        {
            var config = Path.Combine(BaseDir, "worker.config");
            new XElement("configuration", new XElement("appSettings",
                new XElement("add", new XAttribute("key", "DiscoveryAgentServiceName"), new XAttribute("value", serviceName)),
                new XElement("add", new XAttribute("key", "UpdateDiscoveryAgentUrl"), new XAttribute("value", updateUrl)))).Save(config);
            // ConfigurationFile points the new domain's app config at worker.config, and a new
            // domain per tick keeps a setting cached by one tick from reaching the next.
            var domain = AppDomain.CreateDomain(workerName, null, new AppDomainSetup { ApplicationBase = BaseDir, ConfigurationFile = config });
            try
            {
                // WorkerHost derives from MarshalByRefObject, so this returns a proxy and Tick
                // runs inside the new domain.
                return ((WorkerHost)domain.CreateInstanceAndUnwrap(typeof(WorkerHost).Assembly.FullName, typeof(WorkerHost).FullName)).Tick(workerName);
            }
            finally
            {
                // Unloading in finally drops the domain even when the tick threw.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Installs the agent at the given version beside the test's folder, registers its service
        /// Running, and answers the update request with the status given, offering the setup file.
        /// </summary>
        private void Serve(string agentVersion, HttpStatusCode status, string setupFile, string md5Checksum = null)
        {
            var agentFolder = Path.Combine(BaseDir, "..", "browser_agent");
            Directory.CreateDirectory(agentFolder);
            File.Copy(Path.Combine(Stubs, $"BrowserAgent-{agentVersion}.exe"), Path.Combine(agentFolder, "BrowserAgent.exe"), true);
            // This CompanyId is what appears as /extensionKey=company-42 in the setup command
            // lines the update tests expect.
            File.WriteAllText(Path.Combine(agentFolder, "BrowserAgent.exe.Config"), "<configuration><appSettings><add key=\"CompanyId\" value=\"company-42\" /></appSettings></configuration>");
            File.WriteAllText(AgentService, "Running");

            var setup = File.ReadAllBytes(Path.Combine(Stubs, setupFile));
            // Without an explicit checksum, the setup's MD5 is used as uppercase hex: BitConverter
            // gives "AB-CD-…", and removing dashes gives "ABCD…".
            md5Checksum = md5Checksum ?? BitConverter.ToString(MD5.Create().ComputeHash(setup)).Replace("-", "");
            var answer = Encoding.UTF8.GetBytes($"{{\"upgradeNow\":true,\"version\":\"9.0.0.0\",\"signedUrl\":\"http://localhost:5081/setup\",\"md5Checksum\":\"{md5Checksum}\"}}");
            _updateServer.Prefixes.Add("http://localhost:5081/");
            _updateServer.Start();
            Task.Run(() =>
            {
                while (_updateServer.IsListening)
                {
                    var context = _updateServer.GetContext();
                    // Every GET gets the setup bytes and every other method gets the JSON offer,
                    // both with the status passed in, so a 500 spoils the offer as well as the
                    // download.
                    var body = context.Request.HttpMethod == "GET" ? setup : answer;
                    context.Response.StatusCode = (int)status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        #region Monitor

        [Fact]
        public void MonitorStartsAStoppedAgentService()
        {
            // A service file holding Stopped must be switched to Running and the stop logged.
            File.WriteAllText(AgentService, "Stopped");
            Assert.Contains("The Discovery Agent is stopped", Tick("MonitorWorker"));
            Assert.Equal("Running", File.ReadAllText(AgentService));
        }

        [Fact]
        public void MonitorLeavesOtherStatesAlone()
        {
            // Paused is neither Stopped nor absent, so nothing is logged and the file is left as
            // it was.
            File.WriteAllText(AgentService, "Paused");
            Assert.Empty(Tick("MonitorWorker"));
            Assert.Equal("Paused", File.ReadAllText(AgentService));
        }

        [Fact]
        public void MonitorLogsAnAbsentAgentService()
        {
            // No service file at all is logged, and the monitor must not create one.
            Assert.Contains("The Discovery Agent has not been installed yet", Tick("MonitorWorker"));
            Assert.Empty(Directory.GetFiles(Services));
        }

        [Fact]
        public void MonitorThrowsOnAnEmptyServiceName()
        {
            // An empty service name ends the tick with InvalidOperationException instead of a log
            // entry.
            Assert.Throws<InvalidOperationException>(() => Tick("MonitorWorker", serviceName: ""));
        }

        #endregion Monitor

        #region Update

        [Fact]
        public void UpdateRunsAValidSetupSilentlyAndDeletesIt()
        {
            Serve("1.2.6.0", HttpStatusCode.OK, "BrowserAgent-1.2.6.0-signed.exe");
            var log = Tick("UpdateWorker");

            Assert.Contains("upgrade using EXE", log);
            Assert.Equal("setup /VERYSILENT /SUPPRESSMSGBOXES /extensionKey=company-42", File.ReadAllText(Installs).Trim());
            // The downloaded setup is removed from the temp folder after it ran.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DiscoveryAgentSetup.exe")));

            // An emptied installed exe still leads to the EXE path on the next tick.
            File.WriteAllText(Path.Combine(BaseDir, "..", "browser_agent", "BrowserAgent.exe"), "");
            Assert.Contains("upgrade using EXE", Tick("UpdateWorker"));
        }

        [Fact]
        public void UpdateRunsNoSetupWithAWrongChecksum()
        {
            // Passes a checksum given explicitly instead of the setup's computed one.
            Serve("1.2.6.0", HttpStatusCode.OK, "BrowserAgent-1.2.6.0-signed.exe", "00000000000000000000000000000000");
            Assert.Contains("File integrity validation failed", Tick("UpdateWorker"));
            // No installs.log means the setup never ran, since running it would append a line.
            Assert.False(File.Exists(Installs));
        }

        [Fact]
        public void UpdateRunsNoUnsignedSetup()
        {
            // The checksum is correct here, so the signature alone is what rejects this setup.
            Serve("1.2.6.0", HttpStatusCode.OK, "BrowserAgent-1.2.6.0.exe");
            Assert.Contains("File integrity validation failed", Tick("UpdateWorker"));
            Assert.False(File.Exists(Installs));
        }

        [Fact]
        public void UpdateOfAnOldAgentGoesThroughMsiexec()
        {
            Serve("1.2.5.0", HttpStatusCode.OK, "BrowserAgent-1.2.6.0-signed.exe");
            var msi = Path.Combine(Path.GetTempPath(), "DiscoveryAgentSetup.msi");

            Assert.Contains("upgrade using MSI", Tick("UpdateWorker"));
            // The same switches are wrapped in WRAPPED_ARGUMENTS and run quietly with /qn through
            // msiexec on the .msi copy.
            Assert.Equal($"msiexec /i {msi} WRAPPED_ARGUMENTS=/VERYSILENT /SUPPRESSMSGBOXES /extensionKey=company-42 /qn", File.ReadAllText(Installs).Trim());
            Assert.False(File.Exists(msi));
        }

        [Fact]
        public void UpdateDoesNothingWithoutAnAnswerFromTheServer()
        {
            Serve("1.2.6.0", HttpStatusCode.InternalServerError, "BrowserAgent-1.2.6.0-signed.exe");
            Assert.Contains("upgradeNow received: False", Tick("UpdateWorker"));
            // The second tick points at port 1, where nothing listens, and still only logs
            // upgradeNow False.
            Assert.Contains("upgradeNow received: False", Tick("UpdateWorker", updateUrl: "http://localhost:1/update"));
            Assert.False(File.Exists(Installs));
        }

        #endregion Update
    }
}
