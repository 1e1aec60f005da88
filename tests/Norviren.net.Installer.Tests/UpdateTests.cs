using Norviren.net.Installer.Helpers;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    [Collection("Registry")]
    public class UpdateTests
    {
        [Fact]
        public void RecordedReleaseIsTheLocalVersionThatARemoteOneMustPass()
        {
            using (new TestRhino())
            {
                var remote = new S3DExtFeature { Id = 101, Name = "Tools", Version = "7.10.0.0" };
                Assert.Equal("0.0.0.0", S3DInstallHelper.CurrentLocalVersion(remote));

                InstHelper.SetLocalFeatureRelease("F101", "7.9.0.0");
                string local = S3DInstallHelper.CurrentLocalVersion(remote);

                Assert.Equal("7.9.0.0", local);
                Assert.True(S3DExtFeature.IsGreater(remote.Version, local));
                Assert.False(S3DExtFeature.IsGreater(local, remote.Version));
                Assert.False(S3DExtFeature.IsGreater(local, local));
            }
        }

        [Fact]
        public void UpdateIsAlwaysAvailableWhileUpdatesAreNotChecked()
        {
            try
            {
                // After SetPlugin(true), (1, 2) is true and (2, 2) is false. After
                // SetPlugin(false), even (2, 1) gives true.
                S3DInstallHelper.SetPlugin(true);
                Assert.True(S3DInstallHelper.UpdateFeatureAvailable(1, 2));
                Assert.False(S3DInstallHelper.UpdateFeatureAvailable(2, 2));

                S3DInstallHelper.SetPlugin(false);
                Assert.True(S3DInstallHelper.UpdateFeatureAvailable(2, 1));
            }
            finally
            {
                // CheckUpdates is static, so it goes back to false here whatever the assertions
                // did.
                S3DInstallHelper.CheckUpdates = false;
            }
        }
    }
}
