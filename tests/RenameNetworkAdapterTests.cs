/*
 * Tests RenameNetworkAdapter by reflecting into private static fields of CustomActions.
 * win10RtmVersion is saved per instance, changed by OnWindows10WithAdapters and restored in
 * Dispose. Adapters come from MSFT_NetAdapter.txt in the Host folder. With echo as P_Executable,
 * the generated REG commands are checked in the install log.
 */
using System;
using System.IO;
using System.Reflection;
using GigEPerformanceCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Tests
{
    public class RenameNetworkAdapterTests : Host
    {
        /// <summary>
        /// The field is static, so a changed value would outlive the test unless Dispose restores
        /// it.
        /// </summary>
        private readonly FieldInfo threshold = typeof(CustomActions).GetField("win10RtmVersion", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object win10RtmVersion;

        public RenameNetworkAdapterTests()
        {
            win10RtmVersion = threshold.GetValue(null);
        }

        public override void Dispose()
        {
            threshold.SetValue(null, win10RtmVersion);
            base.Dispose();
        }

        private void OnWindows10WithAdapters()
        {
            // Setting the threshold to the running OS version makes the version check pass on any
            // host. Without this, the action logs that Windows 10 RTM is absent, as the last test
            // shows.
            threshold.SetValue(null, Environment.OSVersion.Version);
            // The first line has no DriverName, Port 1 and Port 2 share one driver, and Port 3
            // uses another. Only Port 1 and Port 2 are expected to be renamed.
            File.WriteAllLines(Path.Combine(Folder, "MSFT_NetAdapter.txt"), new[] {
                @"PnPDeviceID=ROOT\VMS_MP\0000;InterfaceDescription=Virtual adapter without a driver name",
                @"DriverName=\drivers\baslergevk.sys;PnPDeviceID=PCI\DEV_1533\4&1;InterfaceDescription=Port 1",
                @"DriverName=\drivers\baslergevk.sys;PnPDeviceID=PCI\DEV_1533\4&2;InterfaceDescription=Port 2",
                @"DriverName=\drivers\e1i68x64.sys;PnPDeviceID=PCI\DEV_15B8\4&3;InterfaceDescription=Port 3",
            });
        }

        [Fact]
        public void RenamesEachAdapterOnTheDriverThroughTheConfiguredCommand()
        {
            OnWindows10WithAdapters();
            // adapterName is read by reflection so the expected commands follow whatever value it
            // holds.
            string name = (string)typeof(CustomActions).GetField("adapterName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.Equal(ActionResult.Success, Run("RenameNetworkAdapter", "P_Executable=echo;P_Arguments="));

            string[] lines = File.ReadAllLines(Log);
            // Each key is HKLM\SYSTEM\ControlSet001\Enum plus the PnPDeviceID. The first match
            // gets the plain name and the second gets " #1" appended.
            Assert.Contains(@"REG add HKLM\SYSTEM\ControlSet001\Enum\PCI\DEV_1533\4&1 /v FriendlyName /t REG_SZ /d " + name + " /f", lines);
            Assert.Contains(@"REG add HKLM\SYSTEM\ControlSet001\Enum\PCI\DEV_1533\4&2 /v FriendlyName /t REG_SZ /d " + name + " #1 /f", lines);
            // 4&3 is on the other driver, so no logged line may name it.
            Assert.DoesNotContain(lines, l => l.Contains("4&3"));
        }

        [Fact]
        public void AnExecutableThatCannotStartFails()
        {
            OnWindows10WithAdapters();

            // The executable path lies inside Folder, where nothing named missing is ever created.
            Assert.Equal(ActionResult.Failure, Run("RenameNetworkAdapter", "P_Executable=" + Path.Combine(Folder, "missing") + ";P_Arguments="));
            Assert.Contains(File.ReadAllLines(Log), l => l.StartsWith("Could not start process."));
        }

        [Fact]
        public void BeforeWindows10NothingIsRenamed()
        {
            // With the stored threshold and no adapter file, the action stops early and still
            // returns Success.
            Assert.Equal(ActionResult.Success, Run("RenameNetworkAdapter", "P_Executable=echo;P_Arguments="));
            Assert.Contains("Windows 10 RTM is not present. Exiting.", File.ReadAllLines(Log));
        }
    }
}
