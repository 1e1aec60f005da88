/*
 * Tests how Rhino installs are found in the registry. GetRhinoPath builds System\Rhino.exe from
 * InstallPath, takes the executable.x64 value as it stands, or returns null for an unregistered
 * version. GetInstalledPlugins(-1) covers each found version except 5 and any whose Rhino.exe is
 * missing.
 */
using Microsoft.Win32;
using Norviren.net.Installer.Helpers;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    [Collection("Registry")]
    public class RhinoDiscoveryTests
    {
        [Fact]
        public void RhinoPathComesFromInstallPathOrFromTheRhino6Executable()
        {
            using (var rhino = new TestRhino())
            {
                string rhino7 = rhino.Install(7);
                string rhino6 = rhino.Install(6, executable: true);

                Assert.Equal(Path.Combine(rhino7, @"System\Rhino.exe"), S3DInstallHelper.GetRhinoPath(7));
                Assert.True(File.Exists(S3DInstallHelper.GetRhinoPath(7)));
                // For Rhino 6 the expected result is the executable.x64 value itself, written by
                // Install with executable: true.
                Assert.Equal(Path.Combine(rhino6, "System", "Rhino.exe"), S3DInstallHelper.GetRhinoPath(6));
                Assert.Null(S3DInstallHelper.GetRhinoPath(8));
            }
        }

        [Fact]
        public void VersionsFoundLeaveOutRhino5AndAMissingRhinoExe()
        {
            using (var rhino = new TestRhino())
            {
                // Rhino 8 is registered without Rhino.exe, and Rhino 5 has the file but is still
                // left out, so only Tools6 and Tools7 remain.
                foreach (int version in new[] { 5, 6, 7, 8 })
                {
                    rhino.Install(version, withRhinoExe: version != 8);
                    rhino.AddPlugin(Registry.LocalMachine, version, Guid.NewGuid(), $"Tools{version}", TestRhino.Norviren);
                }

                var names = InstHelper.GetInstalledPlugins(-1).Select(p => p.Name).OrderBy(n => n);

                Assert.Equal(new[] { "Tools6", "Tools7" }, names);
            }
        }
    }
}
