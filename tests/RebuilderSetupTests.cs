/*
 * Runs the RebuilderSetup executable through Host.Run and checks what it leaves in the
 * RebuilderService key under HKLM. After an install the key should hold both account names and the
 * port, after "/U" the key should be gone, and with the host stopped setup should exit with 1.
 * Values are read in a throwaway AppDomain so the test process sees what the setup process wrote.
 * Tests that stop the host restart it in a finally block so later tests find it running.
 */
using System;
using ComponentLibrary.RebuildService;
using Microsoft.Win32;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>RebuilderSetup run as a program, with the host's report server stand-in and the WMI stand-in.</summary>
    public class RebuilderSetupTests
    {
        private const string AgileKey = @"SOFTWARE\Fendetra\Agile Software Development with Scrum";
        private const string Program = "RebuilderSetup/bin/Debug/net48/RebuilderSetup.exe";

        /// <summary>
        /// xUnit builds a new instance for each test, so the parent key exists before every test
        /// runs.
        /// </summary>
        public RebuilderSetupTests()
        {
            // the product's installer creates this key
            Registry.LocalMachine.CreateSubKey(AgileKey).Close();
        }

        /// <summary>Mono keeps the registry keys a process has read in memory: a fresh domain sees what other processes wrote.</summary>
        public class RegistryReader : MarshalByRefObject
        {
            public string Read(string name)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AgileKey + @"\RebuilderService"))
                {
                    // A missing RebuilderService key yields null rather than an exception, which
                    // UninstallRemovesTheKey relies on.
                    return key == null ? null : (string)key.GetValue(name);
                }
            }
        }

        private static string Read(string name)
        {
            // ApplicationBase is the test assembly's folder, so the new domain can load
            // RegistryReader's assembly.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(typeof(RegistryReader).Assembly.Location) };
            AppDomain domain = AppDomain.CreateDomain("registry", null, setup);
            try
            {
                // RegistryReader derives from MarshalByRefObject, so this returns a proxy and Read
                // runs inside the new domain; only the string result crosses back.
                return ((RegistryReader)domain.CreateInstanceAndUnwrap(typeof(RegistryReader).Assembly.FullName, typeof(RegistryReader).FullName)).Read(name);
            }
            finally
            {
                // Unloading in finally discards the domain, and the registry view it read, even
                // when Read throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void SetupWritesTheAccountsAndThePort()
        {
            Assert.Equal(0, Host.Run(Program, ""));
            Assert.Equal(new[] { @"CORP\TFSSERVICE", @"CORP\TFSREPORTS", "8080" }, new[] { Read("AccessAccount"), Read("ReaderAccount"), Read("PortNumber") });

            // the service reads the key as it starts, as after an installation
            Assert.Equal(0, Host.Run("host/start", ""));
            RebuilderService service = new RebuilderService { Url = Host.RebuilderUrl };
            Assert.Equal(@"CORP\TFSSERVICE", service.GetAccessAccount());
            Assert.Equal(@"CORP\TFSREPORTS", service.GetReaderAccount());
        }

        [Fact]
        public void UninstallRemovesTheKey()
        {
            Assert.Equal(0, Host.Run(Program, ""));
            Assert.Equal(0, Host.Run(Program, "/U"));
            Assert.Null(Read("AccessAccount"));
        }

        [Fact]
        public void SetupFailsWithoutTheReportServer()
        {
            Host.Run("host/stop", "");
            try
            {
                Assert.Equal(1, Host.Run(Program, ""));
            }
            finally
            {
                Assert.Equal(0, Host.Run("host/start", ""));
            }
        }
    }
}
