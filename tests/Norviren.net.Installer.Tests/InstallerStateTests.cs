/*
 * Checks that installer state written through InstHelper reads back as written: the on-going flag,
 * the current install path, and per-feature release records that ResetUpdates clears. TestRhino
 * wipes the current user's Software\Norviren.net key before and after each test.
 */
using Norviren.net.Installer.Helpers;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    [Collection("Registry")]
    public class InstallerStateTests
    {
        [Fact]
        public void InstallationStatusAndPathAreKept()
        {
            using (var rhino = new TestRhino())
            {
                // False before anything is set, so the test starts from no flag.
                Assert.False(InstHelper.InstallationOnGoing());
                InstHelper.SetInstallationOnGoing();
                Assert.True(InstHelper.InstallationOnGoing());
                InstHelper.SetInstallationDone();
                Assert.False(InstHelper.InstallationOnGoing());

                InstHelper.SetCurrentInstallPath(rhino.Folder);
                Assert.Equal(rhino.Folder, InstHelper.GetCurrentInstallPath());
            }
        }

        [Fact]
        public void ResetUpdatesForgetsTheInstalledReleases()
        {
            using (new TestRhino())
            {
                // IsFirstIntall stays true until a release is recorded. After ResetUpdates it is
                // true again, and a feature with no record reads 0.0.0.0.
                Assert.True(InstHelper.IsFirstIntall);
                InstHelper.SetLocalFeatureRelease("F101", "7.1.0.0");
                Assert.False(InstHelper.IsFirstIntall);

                InstHelper.ResetUpdates();

                Assert.True(InstHelper.IsFirstIntall);
                Assert.Equal("0.0.0.0", InstHelper.GetLocalFeatureRelease("F101"));
            }
        }
    }
}
