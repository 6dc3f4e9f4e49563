/*
 * Runs CheckIfUninstalled through Program.Run against DriverFile, once with the file absent and
 * once with it held open. Each case checks the returned ActionResult and the session's RebootNow
 * mode.
 */
using System.IO;
using Example;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Tests
{
    public class CheckIfUninstalledTests
    {
        // Environment.SystemDirectory is "" under Mono, so the action looks at this file in the current folder.
        private const string DriverFile = "\\Drivers\\pynwagnt.sys";

        [Fact]
        public void NoDriverFileIsSuccessWithoutReboot()
        {
            // File.Delete does nothing for a missing file, so this only ensures the no-file case
            // even if an earlier run left the file behind.
            File.Delete(DriverFile);
            Session session = Program.CreateSession();

            Assert.Equal(ActionResult.Success, Program.Run("CheckIfUninstalled", session));
            Assert.False(session.GetMode(InstallRunMode.RebootNow));
        }

        [Fact]
        public void DriverFileInUseAsksForRebootAndSkipsTheRest()
        {
            Session session = Program.CreateSession();
            // RebootNow is cleared here and again in finally, so the assertion below shows this
            // run set it.
            session.SetMode(InstallRunMode.RebootNow, false);
            try
            {
                // FileShare.ReadWrite keeps the file present and open during the action. The
                // result is asserted inside the using block, while the stream is still open.
                using (new FileStream(DriverFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    Assert.Equal(ActionResult.SkipRemainingActions, Program.Run("CheckIfUninstalled", session));
                }
                Assert.True(session.GetMode(InstallRunMode.RebootNow));
            }
            finally
            {
                session.SetMode(InstallRunMode.RebootNow, false);
                File.Delete(DriverFile);
            }
        }
    }
}
