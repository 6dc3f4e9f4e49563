/*
 * Base for the action tests. Each instance makes a fresh random temp folder, points WMI_REPOSITORY
 * at it and sends the Info log to install.log there. Run builds a session as Program does and sets
 * CustomActionData. Dispose undoes all three.
 */
using System;
using System.IO;
using Example;
using Microsoft.Deployment.WindowsInstaller;

namespace Tests
{
    /// <summary>
    /// Runs actions as the example does, with a fresh WMI_REPOSITORY folder and the session log in it.
    /// </summary>
    public abstract class Host : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder already exists when
        /// WMI_REPOSITORY is set.
        /// </summary>
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        protected Host()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Folder);
            Installer.EnableLog(InstallLogModes.Info, Log);
        }

        protected string Log
        {
            get { return Path.Combine(Folder, "install.log"); }
        }

        protected static ActionResult? Run(string actionName, string customActionData = "")
        {
            Session session = Program.CreateSession();
            // This is set even when empty, unlike Program.Main, which sets it only when a second
            // argument is given.
            session["CustomActionData"] = customActionData;
            return Program.Run(actionName, session);
        }

        public virtual void Dispose()
        {
            // Logging is turned off before the folder holding install.log is deleted.
            Installer.EnableLog(InstallLogModes.None, null);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Directory.Delete(Folder, true);
        }
    }
}
