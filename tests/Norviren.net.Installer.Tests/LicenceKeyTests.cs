using Norviren.net.Installer.Helpers;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    [Collection("Registry")]
    public class LicenceKeyTests
    {
        [Fact]
        public void WithoutAKeyNoFeatureIsValidAndNoReleaseIsRecorded()
        {
            using (new TestRhino())
            {
                Assert.False(S3DInstallHelper.CheckKey());
                Assert.False(InstHelper.CheckIsValidFeature(101, out string error));
                // The HASP library used here finds no key, and the error text carries the status
                // name.
                Assert.Contains("NOT_FOUND", error);

                // Without a valid licence the version is neither stored nor added to Updated.
                S3DInstallHelper.SetCurrentVersion(new S3DExtFeature { Id = 101, Name = "Tools", Version = "7.1.0.0" });

                Assert.Equal("0.0.0.0", InstHelper.GetLocalFeatureRelease("F101"));
                Assert.False(S3DInstallHelper.Updated.ContainsKey("F101"));
            }
        }
    }
}
