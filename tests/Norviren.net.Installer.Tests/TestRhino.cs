/*
 * Test fixtures for the registry. RegistryCollection makes tests marked Registry run one after
 * another. TestRhino registers Rhino installs and plug-in entries and keeps files in a fresh temp
 * folder. Its constructor and Dispose both delete Software\McNeel in both hives and
 * Software\Norviren.net under the current user, so each test starts and ends with none of those
 * keys.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    /// <summary>
    /// Mono's registry is shared by every process: the tests that use it run one at a time.
    /// </summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }

    /// <summary>
    /// Rhino installs and plug-in entries in the registry, with a temp folder of the test's own;
    /// all removed on Dispose.
    /// </summary>
    public sealed class TestRhino : IDisposable
    {
        public const string Norviren = "Norviren.net";
        public const string McNeel = "Robert McNeel & Associates";

        /// <summary>
        /// A new GUID in N format, 32 hex digits with no dashes, gives each instance its own
        /// folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "rhino-" + Guid.NewGuid().ToString("N"));

        public TestRhino()
        {
            // Cleaning first removes keys left behind by a test that stopped before Dispose.
            Clean();
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Example: 7 gives Software\McNeel\Rhinoceros\7.0. Every key the fixture writes or checks
        /// sits under this root.
        /// </summary>
        public static string RhinoRoot(int version) => $@"Software\McNeel\Rhinoceros\{version}.0";

        /// <summary>
        /// Registers Rhino under Install: InstallPath as Rhino 7 does, executable.x64 as Rhino 6 does.
        /// Returns the InstallPath.
        /// </summary>
        public string Install(int version, bool executable = false, bool withRhinoExe = true)
        {
            // Each version gets its own subfolder, so Rhino 7 uses <Folder>/7.
            string installPath = Path.Combine(Folder, version.ToString());
            string system = Path.Combine(installPath, "System");
            if (withRhinoExe)
            {
                Directory.CreateDirectory(system);
                // Rhino.exe is empty because it only has to exist. rhiexec.exe is copied from the
                // test output folder so installs can run beside it and log there.
                File.WriteAllText(Path.Combine(system, "Rhino.exe"), "");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rhiexec.exe"), Path.Combine(system, "rhiexec.exe"));
            }
            // The Install key is written even when withRhinoExe is false, so the version is
            // registered while its executable is missing.
            using (var key = Registry.LocalMachine.CreateSubKey(RhinoRoot(version) + @"\Install"))
            {
                if (executable)
                    key.SetValue("executable.x64", Path.Combine(system, "Rhino.exe"));
                else
                    key.SetValue("InstallPath", installPath);
            }
            return installPath;
        }

        public void AddPlugin(RegistryKey hive, int version, Guid id, string name, string organization, string folder = null)
        {
            // The GUID goes into the path in its default dashed form, the same form
            // PluginRegistered looks up.
            using (var key = hive.CreateSubKey($@"{RhinoRoot(version)}\Plug-Ins\{id}"))
            {
                key.SetValue("Name", name);
                key.SetValue("Organization", organization);
                // FileName is written only when a folder is given.
                if (folder != null)
                    key.SetValue("FileName", folder);
            }
        }

        public static bool PluginRegistered(RegistryKey hive, int version, Guid id)
        {
            using (var key = hive.OpenSubKey($@"{RhinoRoot(version)}\Plug-Ins\{id}"))
                return key != null;
        }

        private static void Clean()
        {
            // With false, DeleteSubKeyTree does not throw when the key is absent, so cleaning an
            // already clean registry is harmless.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\McNeel", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\McNeel", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Norviren.net", false);
        }

        public void Dispose()
        {
            Clean();
            // Deletes the temp folder recursively, with any downloads and logs written inside it.
            Directory.Delete(Folder, true);
        }
    }
}
