/*
 * F101.zip and F101 followed by a four-part numeric version pass CheckName, and FeatureFile gives
 * 101 for both. A three-part or non-numeric version fails, and a non-numeric id gives 0.
 */
using Xunit;

namespace Norviren.net.Installer.Tests
{
    public class PackageNameTests
    {
        [Fact]
        public void FeaturePackageNamesGiveTheirIdAndBadFormsAreRefused()
        {
            Assert.True(S3DInstallHelper.CheckName("F101.zip"));
            Assert.True(S3DInstallHelper.CheckName("F101.7.1.0.0.zip"));
            Assert.Equal(101, S3DInstallHelper.FeatureFile("F101.zip"));
            Assert.Equal(101, S3DInstallHelper.FeatureFile("F101.7.1.0.0.zip"));

            Assert.False(S3DInstallHelper.CheckName("F101.7.1.0.zip"));
            Assert.False(S3DInstallHelper.CheckName("F101.7.x.0.0.zip"));
            Assert.Equal(0, S3DInstallHelper.FeatureFile("Fabc.zip"));
        }
    }
}
