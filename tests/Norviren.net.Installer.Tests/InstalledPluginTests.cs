/*
 * Tests InstHelper against registry entries and folders made by TestRhino. It checks which entries
 * GetInstalledPlugins returns with and without the flag, and how CheckRhinoScriptEnabled and
 * RhinoScriptInstall depend on the RhinoScript entry and file. It also checks that CleanPlugins
 * removes only the vendor's keys and that RemoveRuiFiles deletes toolbars for one version only.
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
    public class InstalledPluginTests
    {
        [Fact]
        public void InstalledPluginsAreTheVendorsAndMcNeelsOnlyWhenAsked()
        {
            using (var rhino = new TestRhino())
            {
                rhino.Install(7);
                rhino.AddPlugin(Registry.LocalMachine, 7, Guid.NewGuid(), "Tools", TestRhino.Norviren);
                rhino.AddPlugin(Registry.CurrentUser, 7, Guid.NewGuid(), "RhinoScript", TestRhino.McNeel);

                // Without the flag only the vendor's entry comes back. With true, the IsMcNeel
                // entry is returned too, and each entry keeps the hive its key was found in.
                var own = InstHelper.GetInstalledPlugins(7);
                var all = InstHelper.GetInstalledPlugins(7, true);

                Assert.Equal("Tools", Assert.Single(own).Name);
                Assert.Equal(RegistryHive.LocalMachine, own[0].Hive);
                Assert.Equal(new[] { "RhinoScript", "Tools" }, all.Select(p => p.Name).OrderBy(n => n));
                Assert.Equal(RegistryHive.CurrentUser, all.Single(p => p.IsMcNeel).Hive);
            }
        }

        [Fact]
        public void RhinoScriptIsEnabledOnlyWhenRegisteredAndNotMarkedNotToLoad()
        {
            using (var rhino = new TestRhino())
            {
                rhino.Install(7);
                // Rhino is installed but RhinoScript is not registered, so the result must be
                // false.
                Assert.False(InstHelper.CheckRhinoScriptEnabled(7));

                var id = Guid.NewGuid();
                rhino.AddPlugin(Registry.CurrentUser, 7, id, "RhinoScript", TestRhino.McNeel);
                Assert.True(InstHelper.CheckRhinoScriptEnabled(7));

                // The options key uses the plug-in's GUID. Setting LoadProtection to "2" turns the
                // result false while the plug-in entry itself stays.
                using (var options = Registry.CurrentUser.CreateSubKey($@"{TestRhino.RhinoRoot(7)}\Global Options\Plug-Ins\{id}"))
                    options.SetValue("LoadProtection", "2");
                Assert.False(InstHelper.CheckRhinoScriptEnabled(7));
            }
        }

        [Fact]
        public void RhinoScriptInstallCommandNeedsRhinoScriptInstalled()
        {
            using (var rhino = new TestRhino())
            {
                string installPath = rhino.Install(7);
                rhino.Install(8);
                // Only Rhino 7 gets Plug-ins\RhinoScript.rhp, so 7 yields a command and 8 must
                // throw.
                Directory.CreateDirectory(Path.Combine(installPath, "Plug-ins"));
                File.WriteAllText(Path.Combine(installPath, "Plug-ins", "RhinoScript.rhp"), "");

                string command = InstHelper.RhinoScriptInstall(7);

                // The .rhp path is wrapped in double quotes inside the command, so a path with
                // spaces stays one token.
                Assert.Equal($"-_options _p _l _f \"{Path.Combine(installPath, "Plug-ins", "RhinoScript.rhp")}\" _enter _enter", command);
                var error = Assert.Throws<Exception>(() => InstHelper.RhinoScriptInstall(8));
                Assert.Equal("Missing RhinoScript.rhp", error.Message);
            }
        }

        [Fact]
        public void CleanPluginsRemovesTheVendorsEntriesAndLeavesMcNeels()
        {
            using (var rhino = new TestRhino())
            {
                rhino.Install(7);
                Guid own = Guid.NewGuid(), ownUser = Guid.NewGuid(), mcneel = Guid.NewGuid();
                rhino.AddPlugin(Registry.LocalMachine, 7, own, "Tools", TestRhino.Norviren);
                rhino.AddPlugin(Registry.CurrentUser, 7, ownUser, "UserTools", TestRhino.Norviren);
                rhino.AddPlugin(Registry.LocalMachine, 7, mcneel, "RhinoScript", TestRhino.McNeel);

                // The list passed in includes the IsMcNeel entry, so its key surviving shows that
                // CleanPlugins itself skips such entries.
                InstHelper.CleanPlugins(InstHelper.GetInstalledPlugins(7, true));

                Assert.False(TestRhino.PluginRegistered(Registry.LocalMachine, 7, own));
                Assert.False(TestRhino.PluginRegistered(Registry.CurrentUser, 7, ownUser));
                Assert.True(TestRhino.PluginRegistered(Registry.LocalMachine, 7, mcneel));
            }
        }

        [Fact]
        public void RemoveRuiFilesDeletesTheVendorsToolbarsFromTheUserFolderOfItsVersion()
        {
            // XDG_CONFIG_HOME is process-wide, so it is saved and restored in finally. Here it
            // points the per-user Rhino UI folders into the temp folder.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            using (var rhino = new TestRhino())
            {
                try
                {
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", rhino.Folder);
                    // Rhino 6 is the target. Tools.rui in the 7.0 folder must survive, which shows
                    // that only the given version's folder is touched.
                    string ui = Path.Combine(rhino.Folder, "McNeel", "Rhinoceros", "6.0", "UI", "Plug-ins");
                    string ui7 = Path.Combine(rhino.Folder, "McNeel", "Rhinoceros", "7.0", "UI", "Plug-ins");
                    string pluginFolder = Path.Combine(rhino.Folder, "Tools");
                    Directory.CreateDirectory(Path.Combine(pluginFolder, "UI"));
                    Directory.CreateDirectory(ui);
                    Directory.CreateDirectory(ui7);
                    // Extra.rui is found under the plug-in's FileName folder, and its copy in the
                    // user folder is expected to go along with Tools.rui, the file named after the
                    // plug-in.
                    File.WriteAllText(Path.Combine(pluginFolder, "UI", "Extra.rui"), "");
                    foreach (string rui in new[] { "Tools.rui", "Extra.rui", "RhinoScript.rui" })
                        File.WriteAllText(Path.Combine(ui, rui), "");
                    File.WriteAllText(Path.Combine(ui7, "Tools.rui"), "");
                    rhino.Install(6);
                    rhino.AddPlugin(Registry.LocalMachine, 6, Guid.NewGuid(), "Tools", TestRhino.Norviren, pluginFolder);
                    // RhinoScript has a FileName too, yet RhinoScript.rui must stay, since its
                    // entry is not the vendor's.
                    rhino.AddPlugin(Registry.LocalMachine, 6, Guid.NewGuid(), "RhinoScript", TestRhino.McNeel, rhino.Folder);

                    InstHelper.RemoveRuiFiles(6);

                    Assert.Equal(new[] { "RhinoScript.rui" }, Directory.GetFiles(ui).Select(Path.GetFileName));
                    Assert.True(File.Exists(Path.Combine(ui7, "Tools.rui")));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                }
            }
        }
    }
}
