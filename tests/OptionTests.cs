/*
 * Starts a Pendant over temporary view and option folders and checks how views are found and
 * launched at install. The cases are views in the home folder and in an option folder named by the
 * option registry, a file that is no assembly, a controller already in system failure, and a
 * missing registry. Each test builds its folders with AddView, and sometimes the registry file,
 * before Start. It then reads the outcome from the trace, the site's open views and DclBase.
 */
using System.Collections;
using System.IO;
using DRAVEVIO.Robotics.Dcl;
using Xunit;

namespace Tps.Tests
{
    public class OptionTests
    {
        [Fact]
        public void AutomaticViewsOfHomeAndOfAnOptionStartAfterTheBackupSettings()
        {
            using (Pendant p = new Pendant())
            {
                p.AddView("HOME", "TpsViewBackupAndRestore.dll");
                p.AddView("OPTION/tps", "TpsViewOption.dll");
                // The registry has one entry, whose path is the OPTION folder that holds the
                // option view added above.
                File.WriteAllText(p.Registry, "<registry><entry option=\"Option\" path=\"" + Path.Combine(p.Folder, "OPTION") + "\"/></registry>");
                // The host still knows the option folders of its last run; the backup view is found there.
                p.Site.SetOptionSearchPaths(new ArrayList { new DirectoryInfo(Path.Combine(p.Folder, "HOME")) });

                Assert.Null(p.Start());

                Assert.Contains("[TpsViewBackupAndRestore] backup settings updated", p.Trace);
                Assert.Equal(2, p.Site.Views.Count);
                // Both open views were launched under the backup view's control type, so its
                // launch line appears twice.
                Assert.Equal(2, p.Count("[TafSite] DRAVEVIO.Robotics.Tps.Views.TpsViewBackupAndRestore launched"));
            }
        }

        [Fact]
        public void AViewThatIsNoAssemblyIsBannedAndLoggedAndTheGoodViewStarts()
        {
            using (Pendant p = new Pendant())
            {
                p.AddView("HOME", "TpsViewBackupAndRestore.dll");
                // Plain text under a .dll name sits beside the good view, so loading it has to
                // fail.
                File.WriteAllText(Path.Combine(p.Folder, "HOME", "TpsViewBroken.dll"), "no assembly");

                p.Start();

                Assert.True(BannedViews.IsBanned("TpsViewBroken.dll"));
                Assert.Contains("[FPLog] STBEVT_TXT_STARTPRBLM |  | STBEVT_TXT_ERRORLOADFILE | TpsViewBroken.dll", p.Trace);
                Assert.Single(p.Site.Views);
            }
        }

        [Fact]
        public void NoViewIsLaunchedWhenTheControllerStartsInSystemFailure()
        {
            using (Pendant p = new Pendant())
            {
                p.AddView("HOME", "TpsViewBackupAndRestore.dll");
                p.State = "SysFail";

                p.Start();

                Assert.True(DclBase.SysFailState);
                Assert.Empty(p.Site.Views);
            }
        }

        [Fact]
        public void WithoutAnOptionRegistryTheInstallIsAbandoned()
        {
            using (Pendant p = new Pendant())
            {
                p.AddView("HOME", "TpsViewBackupAndRestore.dll");
                File.Delete(p.Registry);

                p.Start();

                Assert.Contains("!!! Failed to install option because parseOptionRegistryXml failed", p.Trace);
                Assert.Empty(p.Site.Views);
            }
        }
    }
}
