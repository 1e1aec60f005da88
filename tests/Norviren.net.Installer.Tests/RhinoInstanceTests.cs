/*
 * Checks that CheckRhinoInstances counts a running process named RhinoTest. The count must be one
 * higher while a copy of /bin/sleep runs under that name.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    public class RhinoInstanceTests
    {
        [Fact]
        public void ARunningRhinoProcessIsCounted()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string rhino = Path.Combine(folder, "RhinoTest");
            // Needs a Unix-like system for /bin/sleep. Copying the file gives the process the name
            // RhinoTest.
            File.Copy("/bin/sleep", rhino);
            int before = S3DInstallHelper.CheckRhinoInstances();
            using (var process = Process.Start(rhino, "30"))
            {
                try
                {
                    Assert.Equal(before + 1, S3DInstallHelper.CheckRhinoInstances());
                }
                finally
                {
                    // Kill and WaitForExit ensure the process is gone before its folder is
                    // deleted.
                    process.Kill();
                    process.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
