/*
 * Checks the static helpers in DiscoveryAgentUpdate.Services: typed app-setting lookup, reading
 * another program's appSettings from a config path, and the signature check on setup files in the
 * stubs folder. The assembly attribute below turns off parallel runs for the whole test assembly,
 * which the worker tests need because they share one services folder, the temp installs.log and
 * port 5081.
 */
using DiscoveryAgentUpdate.Services;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiscoveryAgentUpdate.Tests
{
    public class ServicesTests
    {
        private static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");

        [Fact]
        public void AppSettingByKeyIsNullWhenMissingOrEmptyAndDefaultWhenUnparsable()
        {
            // A missing key and an empty value both give null, while a value that doesn't parse
            // gives the type's default (0 for int, false for bool) rather than null.
            Assert.Null(AppSettings.GetAppSettingByKey<int>("Missing"));
            Assert.Null(AppSettings.GetAppSettingByKey<bool>("Empty"));
            Assert.Equal(7, AppSettings.GetAppSettingByKey<int>("Number"));
            Assert.Equal(true, AppSettings.GetAppSettingByKey<bool>("Flag"));
            Assert.Equal(0, AppSettings.GetAppSettingByKey<int>("Text"));
            Assert.Equal(false, AppSettings.GetAppSettingByKey<bool>("Text"));
        }

        [Fact]
        public void AgentAppSettingsAreReadFromAnotherConfig()
        {
            var config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key=\"CompanyId\" value=\"company-42\" /></appSettings></configuration>");
            var settings = AppSettings.GetAgentAppSettings(config);
            Assert.Equal("company-42", settings["CompanyId"]);

            // A config path that doesn't exist gives an empty collection, not an exception.
            Assert.Empty(AppSettings.GetAgentAppSettings(config + ".missing"));

            File.WriteAllText(config, "<configuration><appSettings><add key=\"CompanyId\" value=\"a\" /><add key=\"CompanyId\" value=\"b\" /></appSettings></configuration>");
            // Two entries with the same key make the read throw.
            Assert.Throws<ArgumentException>(() => AppSettings.GetAgentAppSettings(config));
        }

        [Fact]
        public void IsSignedOnlyForTheTestAuthoritysSignature()
        {
            Assert.True(MSICertification.IsSigned(Path.Combine(Stubs, "BrowserAgent-1.2.6.0-signed.exe")));
            Assert.False(MSICertification.IsSigned(Path.Combine(Stubs, "BrowserAgent-1.2.6.0.exe")));
            // The copy named root-signed must be rejected just like the unsigned one.
            Assert.False(MSICertification.IsSigned(Path.Combine(Stubs, "BrowserAgent-1.2.6.0-root-signed.exe")));
        }
    }
}
