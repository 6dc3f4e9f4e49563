using System;
using System.Reflection;
using GigEPerformanceCustomActions;
using Microsoft.Deployment.WindowsInstaller;

namespace Example
{
    /// <summary>
    /// Does the host's part that Windows Installer plays: makes the session (handle 1 of the
    /// msi stand-in) and calls one custom action with it.
    /// </summary>
    public static class Program
    {
        public static Session CreateSession()
        {
            return (Session)Activator.CreateInstance(typeof(Session), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { (IntPtr)1, false }, null);
        }

        /// <summary>
        /// Returns null when no [CustomAction] method has that name. An exception out of the
        /// action counts as Failure, as Windows Installer treats it.
        /// </summary>
        public static ActionResult? Run(string actionName, Session session)
        {
            MethodInfo action = typeof(CustomActions).GetMethod(actionName, BindingFlags.Public | BindingFlags.Static);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
                return null;
            try
            {
                return (ActionResult)action.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(ex.InnerException);
                return ActionResult.Failure;
            }
        }

        public static int Main(string[] args)
        {
            Session session = CreateSession();
            if (args.Length > 1)
                session["CustomActionData"] = args[1];
            ActionResult? result = args.Length > 0 ? Run(args[0], session) : null;
            if (result == null)
            {
                Console.WriteLine("usage: Example.exe CheckIfUninstalled|RenameNetworkAdapter|EnableJumboFramesForAll [CustomActionData]");
                return 2;
            }
            Console.WriteLine("{0}, reboot asked: {1}", result, session.GetMode(InstallRunMode.RebootNow));
            return 0;
        }
    }
}
