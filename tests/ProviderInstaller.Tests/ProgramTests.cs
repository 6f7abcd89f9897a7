/*
 * Runs ProviderInstaller.exe under mono in a fresh temporary layout for each test, then checks
 * what it wrote to the registry, which files it copied into the fake System32, and what it
 * printed. The static constructor points MONO_REGISTRY_PATH at one temporary registry for the
 * whole run, and every instance constructor first deletes the three keys below. It then builds the
 * directories and copies the executable in, and Dispose removes that directory tree. Each test
 * calls run with a command-line argument and reads the results back through value and installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ProviderInstaller.Tests
{
    // Each test starts ProviderInstaller.exe with mono, as its users do, from a copy laid out as the README says:
    // <dir>/app/ProviderInstaller.exe, its providers in <dir>/app\x64, and <dir>/C:\Windows\System32 as the target.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Static, so every test instance in the run shares this one registry location. Tests are
        /// kept apart by the key deletions in the constructor, not by a new path.
        /// </summary>
        private static readonly string registry_path = Path.Combine(Path.GetTempPath(), "ProviderInstaller.Tests.registry." + Guid.NewGuid().ToString("N"));
        private const string provider_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{20089f9f-0ded-4da8-a5ba-5bd5103df696}";
        private const string clsid_key = @"CLSID\{20089f9f-0ded-4da8-a5ba-5bd5103df696}";
        private const string installer_key = @"SOFTWARE\BRIVERIA\BRIVERIA NFC LOGON";

        private readonly string dir = Path.Combine(Path.GetTempPath(), "ProviderInstaller.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string providers;
        private readonly string system32;

        static ProgramTests()
        {
            // Before the first registry use, so that this process and the program share one temporary registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry_path);
        }

        public ProgramTests()
        {
            // The false argument makes a missing key no error, so the first test and any test
            // after a failed one start from the same empty state.
            Registry.LocalMachine.DeleteSubKeyTree(provider_key, false);
            Registry.ClassesRoot.DeleteSubKeyTree(clsid_key, false);
            Registry.LocalMachine.DeleteSubKeyTree(installer_key, false);

            // The folder name follows the bitness the test host reports: x64 on a 64-bit OS and
            // x86 otherwise.
            providers = Path.Combine(dir, @"app\" + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            // On Unix this argument is not rooted, so Path.Combine keeps it under dir as a single
            // name rather than replacing dir.
            system32 = Path.Combine(dir, @"C:\Windows\System32");
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            Directory.CreateDirectory(providers);
            Directory.CreateDirectory(system32);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProviderInstaller.exe"), Path.Combine(dir, "app", "ProviderInstaller.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string run(string argument)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "app/ProviderInstaller.exe " + argument)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe. Only standard output is captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static object value(RegistryKey root, string path, string name)
        {
            // A missing key gives null instead of throwing, so absent values can be asserted
            // directly.
            using (RegistryKey key = root.OpenSubKey(path))
                return key == null ? null : key.GetValue(name);
        }

        private string[] installed()
        {
            // Sorted names make the array comparison in the tests independent of the directory
            // listing order.
            return Directory.GetFiles(system32).Select(Path.GetFileName).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void Install_registers_provider_copies_provider_dlls_and_records_version()
        {
            // The expected list at the end shows that the file with the upper-case .DLL extension
            // is copied and ProviderHelper.dll is not.
            File.WriteAllText(Path.Combine(providers, "NFPCredentialProvider.dll"), "provider");
            File.WriteAllText(Path.Combine(providers, "Second.Provider.DLL"), "second");
            File.WriteAllText(Path.Combine(providers, "ProviderHelper.dll"), "not a provider");

            run("-install:2.5.1");

            Assert.Equal("NFPCredentialProvider", value(Registry.LocalMachine, provider_key, ""));
            Assert.Equal("NFPCredentialProvider", value(Registry.ClassesRoot, clsid_key, ""));
            Assert.Equal("NFPCredentialProvider.dll", value(Registry.ClassesRoot, clsid_key + @"\InprocServer32", ""));
            Assert.Equal("Apartment", value(Registry.ClassesRoot, clsid_key + @"\InprocServer32", "ThreadingModel"));
            Assert.Equal("2.5.1", value(Registry.LocalMachine, installer_key, "ProductVersion"));
            Assert.Equal(new[] { "NFPCredentialProvider.dll", "Second.Provider.DLL" }, installed());
        }

        [Fact]
        public void Install_without_version_fails_and_writes_nothing()
        {
            File.WriteAllText(Path.Combine(providers, "NFPCredentialProvider.dll"), "provider");

            Assert.Contains("Installed failed", run("-install:"));

            Assert.Null(Registry.LocalMachine.OpenSubKey(provider_key));
            Assert.Null(Registry.LocalMachine.OpenSubKey(installer_key));
            Assert.Empty(installed());
        }

        [Fact]
        public void Uninstall_removes_provider_key_version_and_dll()
        {
            File.WriteAllText(Path.Combine(providers, "NFPCredentialProvider.dll"), "provider");
            run("-install:2.5.1");
            // Checking that the install took effect first means the nulls after uninstall show
            // removal rather than a failed install.
            Assert.Equal("2.5.1", value(Registry.LocalMachine, installer_key, "ProductVersion"));

            run("-uninstall");

            Assert.Null(Registry.LocalMachine.OpenSubKey(provider_key));
            Assert.Null(Registry.LocalMachine.OpenSubKey(installer_key));
            Assert.Empty(installed());
        }

        [Fact]
        public void No_argument_says_so()
        {
            // The match is against the program's message exactly as it prints it.
            Assert.Contains("no arguement", run(""));
        }
    }
}
