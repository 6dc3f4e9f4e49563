/*
 * Seeds registry subkeys under ClassKey and a Win32_NetworkAdapter.txt instance list in the Host
 * folder, then runs EnableJumboFramesForAll. Afterwards it reads back the ReportJumboFrames values
 * and the Win32_NetworkAdapter.calls file. Dispose removes the seeded key tree before Host deletes
 * its folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class EnableJumboFramesForAllTests : Host
    {
        private const string ClassKey = @"System\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}";
        private const string Vendor = "Basler";

        static EnableJumboFramesForAllTests()
        {
            // Mono reads this when the registry is first touched, so it is set before that.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
        }

        public override void Dispose()
        {
            // Passing false lets this run after AMissingClassKeyIsNotExecuted, which never creates
            // the key.
            Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
            base.Dispose();
        }

        /// <summary>
        /// A null reportJumboFrames leaves that value unset, as for subkey 0003 below.
        /// </summary>
        private static void Adapter(string subkey, string driverDesc, string reportJumboFrames)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassKey + "\\" + subkey))
            {
                key.SetValue("DriverDesc", driverDesc);
                if (reportJumboFrames != null)
                    key.SetValue("ReportJumboFrames", reportJumboFrames);
            }
        }

        private static object ReportJumboFrames(string subkey)
        {
            // GetValue returns null when the value is absent, which is what 0003 is expected to
            // read.
            return Registry.LocalMachine.OpenSubKey(ClassKey + "\\" + subkey).GetValue("ReportJumboFrames");
        }

        [Fact]
        public void EnablesTheVendorsAdaptersThatAreOffAndRestartsThem()
        {
            // Only 0000 both starts with Vendor and reads "0". 0001 already reads "1", 0002 has
            // another DriverDesc, and 0003 has no value at all.
            Adapter("0000", Vendor + " GigE 1", "0");
            Adapter("0001", Vendor + " GigE 2", "1");
            Adapter("0002", "Other Ethernet", "0");
            Adapter("0003", Vendor + " GigE 3", null);
            // The vendor line's Name equals the DriverDesc of 0000, and otherAdapter matches 0002.
            string vendorAdapter = "Name=" + Vendor + " GigE 1;DeviceID=7", otherAdapter = "Name=Other Ethernet;DeviceID=8";
            File.WriteAllLines(Path.Combine(Folder, "Win32_NetworkAdapter.txt"), new[] { vendorAdapter, otherAdapter });

            Assert.Equal(ActionResult.Success, Run("EnableJumboFramesForAll"));

            // Only 0000 changes, from "0" to "1". The others keep their values, and 0003 still has
            // none.
            Assert.Equal(new object[] { "1", "1", "0", null }, new[] { "0000", "0001", "0002", "0003" }.Select(ReportJumboFrames));
            // Each InvokeMethod appends "<method> <line>", so this shows the vendor adapter
            // disabled and then enabled, in that order, and otherAdapter never called.
            Assert.Equal(new[] { "Disable " + vendorAdapter, "Enable " + vendorAdapter }, File.ReadAllLines(Path.Combine(Folder, "Win32_NetworkAdapter.calls")));
        }

        [Fact]
        public void NothingToChangeRestartsNoAdapter()
        {
            Adapter("0001", Vendor + " GigE 2", "1");
            Adapter("0002", "Other Ethernet", "0");
            // The only vendor adapter already reads "1", so no InvokeMethod call is expected and
            // the calls file is never created.
            File.WriteAllLines(Path.Combine(Folder, "Win32_NetworkAdapter.txt"), new[] { "Name=" + Vendor + " GigE 2" });

            Assert.Equal(ActionResult.Success, Run("EnableJumboFramesForAll"));

            Assert.False(File.Exists(Path.Combine(Folder, "Win32_NetworkAdapter.calls")));
        }

        [Fact]
        public void AMissingClassKeyIsNotExecuted()
        {
            // No subkey is seeded here, and earlier tests delete ClassKey in Dispose, so the key
            // is absent.
            Assert.Equal(ActionResult.NotExecuted, Run("EnableJumboFramesForAll"));
            Assert.Contains(File.ReadAllLines(Log), l => l.StartsWith("Could not work on registry."));
        }
    }
}
