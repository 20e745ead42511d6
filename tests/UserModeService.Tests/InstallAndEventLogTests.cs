using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Logging;
using Xunit;

namespace UserModeService.Tests
{
    public class InstallAndEventLogTests
    {
        [Fact]
        public void InstallerInstallsTheServiceAsItDeclaresItself()
        {
            HidService.ServiceAttribute declared = new DriverService().ServiceAttribute;
            DriverServiceInstaller installer = new DriverServiceInstaller();

            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(declared.Name, service.ServiceName);
            Assert.Equal(declared.DisplayName, service.DisplayName);
            Assert.Equal(declared.Description, service.Description);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void CriticalLinesReachTheEventLogOnlyWhileItIsEnabled()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                Log.EnableEventLog("Application", "Event log test");
                Log.Critical("while enabled {0}", 1);
                Log.DisableEventLog();
                Log.Critical("after disabling {0}", 2);

                string[] entries = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
                Assert.Single(entries, entry => entry.Contains("while enabled 1"));
                Assert.DoesNotContain(entries, entry => entry.Contains("after disabling 2"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(folder, true);
            }
        }
    }
}
