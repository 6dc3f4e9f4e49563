using System;
using System.IO;
using System.Reflection;
using Example;
using GigEPerformanceCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Tests
{
    public class RenameNetworkAdapterTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly FieldInfo threshold = typeof(CustomActions).GetField("win10RtmVersion", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object win10RtmVersion;
        private readonly string log;

        public RenameNetworkAdapterTests()
        {
            win10RtmVersion = threshold.GetValue(null);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", folder);
            log = Path.Combine(folder, "install.log");
            Installer.EnableLog(InstallLogModes.Info, log);
        }

        public void Dispose()
        {
            threshold.SetValue(null, win10RtmVersion);
            Installer.EnableLog(InstallLogModes.None, null);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Directory.Delete(folder, true);
        }

        private ActionResult? Run(string customActionData)
        {
            Session session = Program.CreateSession();
            session["CustomActionData"] = customActionData;
            return Program.Run("RenameNetworkAdapter", session);
        }

        private void OnWindows10WithAdapters()
        {
            threshold.SetValue(null, Environment.OSVersion.Version);
            File.WriteAllLines(Path.Combine(folder, "MSFT_NetAdapter.txt"), new[] {
                @"DriverName=\SystemRoot\System32\drivers\baslergevk.sys;PnPDeviceID=PCI\VEN_8086&DEV_1533\4&1;InterfaceDescription=Port 1",
                @"DriverName=\SystemRoot\System32\drivers\baslergevk.sys;PnPDeviceID=PCI\VEN_8086&DEV_1533\4&2;InterfaceDescription=Port 2",
                @"DriverName=\SystemRoot\System32\drivers\e1i68x64.sys;PnPDeviceID=PCI\VEN_8086&DEV_15B8\4&3;InterfaceDescription=Port 3",
            });
        }

        [Fact]
        public void RenamesEachAdapterOnTheDriverThroughTheConfiguredCommand()
        {
            OnWindows10WithAdapters();
            string name = (string)typeof(CustomActions).GetField("adapterName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.Equal(ActionResult.Success, Run("P_Executable=echo;P_Arguments="));

            string[] lines = File.ReadAllLines(log);
            Assert.Contains(@"REG add HKLM\SYSTEM\ControlSet001\Enum\PCI\VEN_8086&DEV_1533\4&1 /v FriendlyName /t REG_SZ /d " + name + " /f", lines);
            Assert.Contains(@"REG add HKLM\SYSTEM\ControlSet001\Enum\PCI\VEN_8086&DEV_1533\4&2 /v FriendlyName /t REG_SZ /d " + name + " #1 /f", lines);
            Assert.DoesNotContain(lines, l => l.Contains("4&3"));
        }

        [Fact]
        public void AnExecutableThatCannotStartFails()
        {
            OnWindows10WithAdapters();

            Assert.Equal(ActionResult.Failure, Run("P_Executable=" + Path.Combine(folder, "missing") + ";P_Arguments="));
            Assert.Contains(File.ReadAllLines(log), l => l.StartsWith("Could not start process."));
        }

        [Fact]
        public void BeforeWindows10NothingIsRenamed()
        {
            Assert.Equal(ActionResult.Success, Run("P_Executable=echo;P_Arguments="));
            Assert.Contains("Windows 10 RTM is not present. Exiting.", File.ReadAllLines(log));
        }
    }
}
