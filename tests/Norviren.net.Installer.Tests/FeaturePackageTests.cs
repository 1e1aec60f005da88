/*
 * Builds a feature package zip in the test's temp folder. It checks that GetPluings reads its .rhi
 * entries in order and removes the entry named in uninstall.txt. It then checks that InstallPlugin
 * writes each package under DownloadPath and runs the rhiexec.exe beside Rhino.exe, whose log the
 * test reads. A second test expects a wrapped exception when that executable is absent.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Norviren.net.Installer.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    [Collection("Registry")]
    public class FeaturePackageTests
    {
        /// <summary>
        /// The (byte)i cast wraps 256 to 0, so the content runs 0..255 and then 0..43. Every byte
        /// value appears, and an exact comparison shows the entry came back unchanged.
        /// </summary>
        private static readonly byte[] First = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Writes F101.7.1.0.0.zip with two .rhi entries and an uninstall.txt. That file's single
        /// line is the GUID of the plug-in entry to remove.
        /// </summary>
        private static string MakePackage(string folder, Guid uninstall)
        {
            string zip = Path.Combine(folder, "F101.7.1.0.0.zip");
            // A hash passes the bytes through unchanged and cannot seek, so each entry's sizes
            // follow its data, as a streaming zip writer leaves them.
            using (var output = new ZipOutputStream(new CryptoStream(File.Create(zip), SHA1.Create(), CryptoStreamMode.Write)))
            {
                // The test expects the plug-ins back in this order, with underscores turned into
                // spaces in ListName: First_Tool.rhi gives "First Tool".
                foreach (var entry in new[] {
                    Tuple.Create("First_Tool.rhi", First),
                    Tuple.Create("Second.rhi", Encoding.UTF8.GetBytes("second")),
                    Tuple.Create("uninstall.txt", Encoding.UTF8.GetBytes(uninstall + Environment.NewLine)) })
                {
                    output.PutNextEntry(new ZipEntry(entry.Item1));
                    output.Write(entry.Item2, 0, entry.Item2.Length);
                }
            }
            return zip;
        }

        [Fact]
        public void PackagePluginsReplaceTheOldOneAndInstallThroughRhiexec()
        {
            // DownloadPath is static, so its value is saved here and restored in finally even when
            // an assertion fails.
            string downloadPath = S3DInstallHelper.DownloadPath;
            using (var rhino = new TestRhino())
            {
                try
                {
                    // Rhino.exe, rhiexec.exe and the rhiexec.log the test reads all sit in this
                    // System folder.
                    string system = Path.Combine(rhino.Install(7), "System");
                    var old = Guid.NewGuid();
                    rhino.AddPlugin(Registry.CurrentUser, 7, old, "Tools", TestRhino.Norviren);

                    // By the assertion below, the old entry is already gone after reading the
                    // package, before any install runs.
                    var plugins = S3DInstallHelper.GetPluings(MakePackage(rhino.Folder, old), 7);

                    Assert.Equal(new[] { "First Tool", "Second" }, plugins.Select(p => p.ListName));
                    Assert.Equal(First, plugins[0].Content);
                    Assert.False(TestRhino.PluginRegistered(Registry.CurrentUser, 7, old));

                    S3DInstallHelper.DownloadPath = Path.Combine(rhino.Folder, "downloads");
                    // The call without the flag expects "/silent /admin" in the log. The call
                    // passing true expects "/silent" alone.
                    S3DInstallHelper.InstallPlugin(plugins[0], 7);
                    S3DInstallHelper.InstallPlugin(plugins[1], 7, true);

                    // Each package is written under Norviren.net\Installer\PlugIns in DownloadPath
                    // and keeps its entry's file name.
                    string packages = Path.Combine(S3DInstallHelper.DownloadPath, "Norviren.net", "Installer", "PlugIns");
                    string first = Path.Combine(packages, "First_Tool.rhi");
                    Assert.Equal(First, File.ReadAllBytes(first));
                    // The log gets one line per run, so this array checks both the arguments and
                    // the order of the two calls.
                    Assert.Equal(new[] {
                        $"/silent /admin {first}",
                        $"/silent {Path.Combine(packages, "Second.rhi")}" },
                        File.ReadAllLines(Path.Combine(system, "rhiexec.log")));
                }
                finally
                {
                    S3DInstallHelper.DownloadPath = downloadPath;
                }
            }
        }

        [Fact]
        public void InstallFailsWhenRhinosInstallerCannotRun()
        {
            using (var rhino = new TestRhino())
            {
                var plugin = new S3DPlugin("PlugIns.F101.Tools.rhi") { Content = new byte[] { 1 } };
                // No System folder is made, so neither Rhino.exe nor rhiexec.exe exists and the
                // installer cannot start.
                rhino.Install(8, withRhinoExe: false);

                var error = Assert.Throws<Exception>(() => S3DInstallHelper.InstallPlugin(plugin, 8));

                // The message carries a method tag and "Tools", the part of the plug-in name
                // before .rhi. Assert.Throws needs the exact type Exception, not a subclass.
                Assert.StartsWith("InstallPlugins(): Deploying Tools error:", error.Message);
            }
        }
    }
}
