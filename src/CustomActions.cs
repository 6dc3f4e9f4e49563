using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace GigEPerformanceCustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Returns true only when the exclusive open fails with an IOException.
        /// </summary>
        private static bool IsFileLocked(FileInfo file, Session session)
        {
            bool fileLocked = false;
            FileStream stream = null;

            try
            {
                // Opening with FileShare.None succeeds only if no other handle is open, so an
                // IOException is taken as "in use". Exceptions other than IOException are not
                // caught here.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
            {
                session.Log("File {0} is locked. Details: {1}", file.Name, ex.Message);
                fileLocked = true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return fileLocked;
        }

        [CustomAction]
        public static ActionResult CheckIfUninstalled(Session session)
        {
            session.Log("Begin CheckIfUninstalled");

            // Find out, if the driver in the System directory is still in use.
            string fileName = System.Environment.SystemDirectory;
            fileName += "\\Drivers\\pynwagnt.sys";
            FileInfo fi = new FileInfo(fileName);
            if (fi.Exists == false)
                return ActionResult.Success;   // file not found, nothing to do anymore here.

            if (IsFileLocked(fi, session) == true)
            {
                // A locked driver file is replaced only after a reboot, so one is requested and
                // the remaining actions are skipped.
                session.SetMode(InstallRunMode.RebootNow, true);
                return ActionResult.SkipRemainingActions;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// The check uses Environment.OSVersion, so it depends on which Windows version the process
        /// is allowed to see.
        /// </summary>
        private static Version win10RtmVersion = new Version(10, 0, 10240, 0);
        private static string adapterName = "Basler GigE Vision Adapter";

        [CustomAction]
        public static ActionResult RenameNetworkAdapter(Session session)
        {
            // Windows 10 comes with a build-in driver for Basler GigE Vision
            // devices, namely a RTM version. Now, the Pylon driver requires a
            // network adapter with this name, so we new to take, take the adapter
            // with the Basler driver and rename it to fit the Pylon driver.
            //
            // Otherwise, the following message pops up after installing the Pylon driver:
            //
            //	"Issues were found during driver setup for network adapter ‘Intel(R) Ethernet Connection (2) I219-V’. This driver is already installed, but the adapter is not bound."
            //
            if (Environment.OSVersion.Version >= win10RtmVersion)
            {
                session.Log("Windows 10 RTM is present. Searching for installed Basler GigE Adapters.");


                // Getting Network Adapters via WMI is only possible up to SFT_NetAdapter.
                // SFT_NetworkAdapter does not allow for changing its own name...
                string className =  "MSFT_NetAdapter";


                ManagementClass manClass = new ManagementClass(@"\\.\ROOT\StandardCimv2" + ":" + className);
                
                List<ManagementObject> list = new List<ManagementObject>();
                
                foreach (ManagementObject manObj in manClass.GetInstances())
                {
                    string driver = (string)manObj["DriverName"];
                    if (driver != null && driver.Contains("baslergevk.sys"))
                    {
                        list.Add(manObj);
                    }
                }

                int count = 0;
                foreach (var item in list)
                {
                    string pnpDeviceId = (string) item["PnPDeviceID"];

                    // Giving multiple adapters different names does not seem to work.
                    // No idea why.

                    string newName = adapterName + (count > 0 ? " #" + count : "");
                    
                    // Quotes are stripped from the device ID so it cannot end the quoted key path
                    // early. ControlSet001 is written directly, not CurrentControlSet, so the name
                    // lands in that control set whichever one is current.
                    string keyname = "\"HKLM\\SYSTEM\\ControlSet001\\Enum\\" + (pnpDeviceId ?? "").Replace("\"", "") + "\"";
                    string regCmdline = "REG add " + keyname + " /v FriendlyName /t REG_SZ /d \"" + newName + "\" /f";
                        
                    // Instead of calling some API, we issue the command line here for increased
                    // roboustness. Should be done in an update, too.


                    session.Log("Found adapter " + item["InterfaceDescription"] + ", try rename it to " + newName + ".");
                    Process process = new Process();
                    process.StartInfo.FileName = session.CustomActionData["P_Executable"];
                    // The REG command line is passed as arguments to the configured executable, so
                    // "P_Arguments" must make that executable run the rest as a command.
                    process.StartInfo.Arguments = session.CustomActionData["P_Arguments"] + " " + regCmdline;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;

                    try
                    {
                        session.Log(string.Format("Starting '{0}' with arguments '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments));

                        process.Start();

                        // Waits with no timeout, so a hanging command blocks the installer.
                        // Standard output is read only after exit, so very large output could
                        // stall the child on a full pipe.
                        process.WaitForExit();

                        session.Log(process.StandardOutput.ReadToEnd());
                    }
                    catch (Exception ex)
                    {
                        session.Log(string.Format("Could not start process. Error = '{0}'", ex.Message));
                        // A failure for one adapter stops the loop, and adapters before it keep
                        // their new name.
                        return ActionResult.Failure;
                    }
                    finally
                    {
                        process.Dispose();
                    }

                    ++count;
                }
            }
            else
            {
                session.Log("Windows 10 RTM is not present. Exiting.");
            }
            return ActionResult.Success;
        }
    

        [CustomAction]
        public static ActionResult EnableJumboFramesForAll(Session session)
        {
            // Add registry setting, so jumbo frames are enabled for Basler devices.
            // Either OwnInstaller or folder installer.

            // On Windows 7 (probably 8, too), there is a utility application
            // called "PdAssistant3.exe" that enables this function. With Windows
            // 10, it is no longer available. The following add a registry setting
            // for each network adapter manufacturer "Basler" to do this automatically.
                  
            // While the network adapter names are shown with "Basler" on Windows 10,
            // this is not the case here, we must use "DriverDesc" instead.

            // Note that the registry settings can also be set via GUI tool in
            // "Device manager".

            // However, changing these settings via GUI will break the automatic
            // installation of all network adapters connected afterwards.


            bool changed = false;

            string adapterClassGuid = "{4D36E972-E325-11CE-BFC1-08002bE10318}";
            try
            {
                RegistryKey regKeyLocalMachine = Registry.LocalMachine;
                // Needs write access to the whole class subtree so each adapter subkey can be
                // opened writable below; if the key is missing, the null result throws and the
                // outer handler returns NotExecuted.
                using (RegistryKey parentKeyAdapters = regKeyLocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Class\\" + adapterClassGuid, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    foreach (string childKeyName in parentKeyAdapters.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey childKeyAdapter = parentKeyAdapters.OpenSubKey(childKeyName, true))
                            {
                                string driverName = (string) childKeyAdapter.GetValue("DriverDesc", "");

                                foreach (string valueName in childKeyAdapter.GetValueNames())
                                {
                                    // For changing this registry value, we require SET access rights.
                                    if (valueName == "ReportJumboFrames" && driverName.Contains("Basler") && (string) childKeyAdapter.GetValue(valueName, "0") == "0")
                                    {
                                        // Written as a string, so an adapter whose value is stored as a
                                        // number would not match the "0" string test above.
                                        childKeyAdapter.SetValue(valueName, "1");
                                        changed = true;
                                    }
                                }
                            }
                        }
                        catch (System.Security.SecurityException ex)
                        {
                            // A denied subkey, such as "Properties", is skipped and the next one is tried.
                            session.Log(string.Format("Could not work on sub-item. Error = '{0}'", ex.Message));
                        }
                    }
            }
            catch (Exception ex)
            {
                session.Log(string.Format("Could not work on registry. Error = '{0}'", ex.Message));
                return ActionResult.NotExecuted;
            }

            // If anything was changed, we also reset all network adapters to make
            // the change immediately active. PowerShell should be used instead of
            // WMI here... But that seems to be a bit complicated outside PowerShell...
            if (changed == true)
            {
                try
                {
                    ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", "select * from Win32_NetworkAdapter");
                    foreach (ManagementObject mo in mos.Get())
                    {
                        // Matches on Win32_NetworkAdapter "Name", not "DriverDesc", so an adapter
                        // changed above is only restarted if its name also contains "Basler".
                        if (mo.Properties["Name"].Value.ToString().Contains("Basler"))
                        {
                            // Disabling and re-enabling makes the driver reread its registry
                            // settings, so the new value takes effect without a reboot.
                            mo.InvokeMethod("Disable", null);
                            // The one-second pause gives the adapter time to go down before it is
                            // enabled again.
                            System.Threading.Thread.Sleep(1000);
                            mo.InvokeMethod("Enable", null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log(string.Format("Could not reset network adapter. Error = '{0}'", ex.Message));
                    // A failed restart does not undo the registry change, which still applies
                    // after the next restart of the adapter.
                    return ActionResult.SkipRemainingActions;
                }
            }

            return ActionResult.Success;
        }
    }
}
