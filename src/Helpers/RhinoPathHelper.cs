/*
 * Finds Rhino installations and their registered plugins through the registry, and deploys or
 * removes plugins shipped as manifest resources. Versions come from the numeric subkeys under the
 * Rhinoceros root in HKLM's 64-bit view. Plugin listings read each plugin subkey from HKLM, then
 * from HKCU's 64-bit view, and fall back to HKCU's 32-bit view only when the 64-bit user view
 * yields nothing. Each plugin becomes a RhinoPluginInfo with its commands, PlugIn values and
 * global options. InstallPlugins writes a resource's bytes to an .rhi file and passes it to
 * RhiExecStart. RemovePlugin deletes matching keys and folders in the same three registry views.
 */
using Microsoft.Win32;
using Norviren.net.HASP;
using S3D_RhiExec;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Norviren.net.Installer.Helpers
{
	class RhinoPathHelper
	{
		/// <summary>
		/// Set by InstallPlugins and RemovePlugin. RemovePlugin stops early when it is 0.
		/// </summary>
		static int currentRhinoVersion;
		/// <summary>
		/// Keeps prompting while any process name contains "Rhino" (case-sensitive). Cancel throws,
		/// which aborts the installation.
		/// </summary>
		public static void CheckRhinoOpen()
		{
			while (CheckRhinoProcess())
				if (MessageBox.Show("Please, close all Rhinoceros instance before to continue.", "Norviren.net", MessageBoxButton.OKCancel, MessageBoxImage.Hand) == MessageBoxResult.Cancel)
					throw new System.Exception("Installation aborted");
		}
		private static bool CheckRhinoProcess()
		{
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
				if (process.ProcessName.Contains("Rhino"))
					return true;
			return false;
		}
		/// <summary>
		/// Must be set before GetInstallers or RemoveCurrentInstaller is called, because both read
		/// the resources or full name of this assembly.
		/// </summary>
		public static Assembly Caller
		{
			get;set;
		}
		/// <summary>
		/// For example, version 7 looks under Software\McNeel\Rhinoceros\7.0\Install in HKLM's
		/// 64-bit view.
		/// </summary>
		public static string GetRhinoExePath(int rhinoVersion)
		{
			return SearchSpecificRegKey($@"{RhinoRegistryRoot(rhinoVersion)}\Install");
		}
		public static string GetRhiExecPath()
		{
			string exePath = Path.Combine(InstHelper.GetCurrentInstallPath());
			// With no stored install path, the default is a fixed folder under Program Files.
			if (string.IsNullOrEmpty(exePath))
				exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Norviren.net");

			return exePath;
		}
		public static string McNeelRegistryRoot => $@"Software\McNeel";
		public static string RhinoRegistryRoot(int rhinoVersion) => $@"{McNeelRegistryRoot}\Rhinoceros\{rhinoVersion}.0";

		private static string NorvirenRegistryRoot => $@"Software\Norviren.net\Installer";
		private static string NorvirenRegistryRootFeatures => $@"{NorvirenRegistryRoot}\InstalledFeatures";
		/// <summary>
		/// Counts as a first install when the installed-features key is absent or cannot be opened.
		/// InstHelper.ResetUpdates deletes that key.
		/// </summary>
		public static bool IsFirstInstall()
		{
			try
			{
				var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(NorvirenRegistryRootFeatures, false);
				if (key == null)
					return true;
				key.Close();
				return false;
			}
			catch 
			{
				return true;
			}
		}
		public static int[] GetRhinoVersions()
		{
			
			try
			{
				List<int> rhinoVersions = new List<int>();
				using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
				{
					// A missing Rhinoceros root makes OpenSubKey return null. The
					// NullReferenceException that follows is caught, and an empty array is
					// returned.
					var keyNames = hklm.OpenSubKey(McNeelRegistryRoot + "\\Rhinoceros").GetSubKeyNames();
					foreach (string keyName in keyNames)
					{
						// NumberStyles.Any allows a decimal point with zero fractions, so the
						// subkey "7.0" parses to 7, while "8.1" fails and is skipped.
						if (Int32.TryParse(keyName, NumberStyles.Any, new CultureInfo("en-US"), out int version))
						{
							// Only versions above 5 whose registered exe exists on disk are
							// returned.
							if (version <= 5)
								continue;
							string InstallPath = GetRhinoExePath(version);
							if (!File.Exists(InstallPath))
								continue;
							rhinoVersions.Add(version);

						}

					}
					return rhinoVersions.ToArray();
				}
			}
			catch 
			{
				return new int[0];
			}
		}

		/// <summary>
		/// Copies every value under Global Options\Plug-Ins\{id} into PluginOptions. Values that
		/// are not strings are stored as null.
		/// </summary>
		private static void SetPluginOptions(RegistryKey key, RhinoPluginInfo plugin, int rhinoVersion)
		{
			RegistryKey pluginsOptions = key.OpenSubKey($@"{RhinoRegistryRoot(rhinoVersion)}\Global Options\Plug-Ins");
			if (pluginsOptions != null)
			{
				RegistryKey pluginOptions = pluginsOptions.OpenSubKey(plugin.PlugInId.ToString());
				if (pluginOptions != null)
				{
					var keys = pluginOptions.GetValueNames();
					foreach (string k in keys)
					{
						plugin.PluginOptions.Add(k, pluginOptions.GetValue(k) as string);
					}
					pluginOptions.Close();
				}
				pluginsOptions.Close();
			}
		}
		/// <summary>
		/// Deletes the plugin's key tree only when it can be opened. All errors are swallowed.
		/// </summary>
		private static void RemovePlugInFromRegistry(RegistryKey key, Guid pluginId, int rhinoVersion)
		{
			try
			{
				string pluginKeyTree = $@"{RhinoRegistryRoot(rhinoVersion)}\Plug-Ins\{pluginId}";

				using (RegistryKey found = key.OpenSubKey(pluginKeyTree))
					if (found != null)
						key.DeleteSubKeyTree(pluginKeyTree, false);
			}
			catch
			{
			}
		}
		/// <summary>
		/// Reads one plugin by id from the given base key. The hive recorded on the result follows
		/// IsJusMe, not the key passed in. Returns null when the key is missing or on any error.
		/// </summary>
		private static RhinoPluginInfo GetInstalledPlugin(RegistryKey key,  Guid pluginId, bool IsJusMe, int rhinoVersion)
		{
			try
			{
				string pluginRegPath = $@"{RhinoRegistryRoot(rhinoVersion)}\Plug-Ins\{pluginId}";

				RegistryKey norvirenKey = key.OpenSubKey(pluginRegPath);
				if (norvirenKey != null)
				{
					string organization = norvirenKey.GetValue("Organization") as string;
					string folder = norvirenKey.GetValue("FileName") as string;
					string name = norvirenKey.GetValue("Name") as string;
					Microsoft.Win32.RegistryHive hive = RegistryHive.LocalMachine;
					if (IsJusMe)
						hive = RegistryHive.CurrentUser;

					RhinoPluginInfo norvirenPlugin = new RhinoPluginInfo(pluginId, hive)
					{
						Organization = organization,
						RegPath = norvirenKey.ToString(),
						FolderPath = folder,
						JusMe = IsJusMe,
						Name = name
					};
					using (RegistryKey commands = norvirenKey.OpenSubKey($@"CommandList"))
						norvirenPlugin.CommandList = commands?.GetValueNames();
					using (RegistryKey plugin = norvirenKey.OpenSubKey($@"PlugIn"))
					{
						if (plugin != null)
							foreach (string n in plugin.GetValueNames())
								norvirenPlugin.PlugIn.Add(n, plugin.GetValue(n) as string);
					}

					//check UI folder is obsoleted:
					if (norvirenPlugin.PlugIn.ContainsKey("FileName") && !string.IsNullOrEmpty(norvirenPlugin.PlugIn["FileName"]))
					{
						string file = norvirenPlugin.PlugIn["FileName"];
						if (file.Contains("Plug-ins"))
						{
							int nameIndex = file.IndexOf(norvirenPlugin.Name);
							if (nameIndex != -1)
							{
								int nextIndex = file.IndexOf(@"\", nameIndex);
								if (nextIndex != -1)
								{
									string fold = file.Substring(0, nextIndex);
									if (Directory.Exists(fold))
									{
										//Obsoleted from Rhino 6.x version;
										norvirenPlugin.FolderPath = fold;
									}
								}

							}
						}

					}
					norvirenKey.Close();
					SetPluginOptions(key, norvirenPlugin, rhinoVersion);
					return norvirenPlugin;
				}
				return null;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Each subkey name under Plug-Ins must be a GUID. Otherwise new Guid throws and the whole
		/// listing fails with a wrapped message. An entry is kept when IsNorviren is set or
		/// IncludeMcNeel is true.
		/// </summary>
		private static RhinoPluginInfo[] GetInstalledPluginsByKey(RegistryKey key, bool IsJusMe, int rhinoVersion, bool IncludeMcNeel = false)
		{
			try
			{
				List<RhinoPluginInfo> Installs = new List<RhinoPluginInfo>();
				string pluginsRoot = RhinoRegistryRoot(rhinoVersion) + @"\Plug-Ins";
				RegistryKey pluginsRegkey = key.OpenSubKey(pluginsRoot);
				if (pluginsRegkey != null)
				{
					string[] pluginsReg = pluginsRegkey.GetSubKeyNames();
					foreach (string pluginReg in pluginsReg)
					{
						using (RegistryKey pluginKey = pluginsRegkey.OpenSubKey(pluginReg))
						{
							string organization = pluginKey.GetValue("Organization") as string;
							string folder = pluginKey.GetValue("FileName") as string;
							string name = pluginKey.GetValue("Name") as string;
							Microsoft.Win32.RegistryHive hive = RegistryHive.LocalMachine;
							if (IsJusMe)
								hive = RegistryHive.CurrentUser;

							RhinoPluginInfo pluginInfo = new RhinoPluginInfo( new Guid(pluginReg), hive)
							{
								Organization = organization,
								RegPath = pluginKey.ToString(),
								FolderPath = folder,
								JusMe = IsJusMe,
								Name = name
							};
							using (RegistryKey commands = pluginKey.OpenSubKey($@"CommandList"))
								pluginInfo.CommandList = commands?.GetValueNames();
							using (RegistryKey plugin = pluginKey.OpenSubKey($@"PlugIn"))
							{
								if (plugin != null)
									foreach (string n in plugin.GetValueNames())
										pluginInfo.PlugIn.Add(n, plugin.GetValue(n) as string);
							}

							//check UI folder is obsoleted:
							if (pluginInfo.PlugIn.ContainsKey("FileName") && !string.IsNullOrEmpty( pluginInfo.PlugIn["FileName"]))
							{
								string file = pluginInfo.PlugIn["FileName"];
								if (file.Contains("Plug-ins"))
								{
									int nameIndex = file.IndexOf(pluginInfo.Name);
									if (nameIndex != -1)
									{
										int nextIndex = file.IndexOf(@"\", nameIndex);
										if (nextIndex != -1)
										{
											string fold = file.Substring(0, nextIndex);
											if (Directory.Exists(fold))
											{
												//Obsoleted from Rhino 6.x version;
												pluginInfo.FolderPath = fold;
											}
										}

									}
								}

							}
							SetPluginOptions(key, pluginInfo, rhinoVersion);
							if (pluginInfo.IsNorviren | IncludeMcNeel)
								Installs.Add(pluginInfo);

						}
					}
					pluginsRegkey.Close();
				}
				return Installs.ToArray();
			}
			catch (Exception e)
			{
				throw new Exception($"GetInstalledPluginsByKey(): {e.Message}");
			}
		}
		/// <summary>
		/// The results are concatenated with machine entries first, so the same plugin id can
		/// appear once per hive.
		/// </summary>
		public static RhinoPluginInfo[] GetInstalledPlugins(int rhinoVersion, bool IncludeMcNeel = false)
		{
			try
			{
				List<RhinoPluginInfo> Plugins = new List<RhinoPluginInfo>();

				using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
				{
					Plugins.AddRange(GetInstalledPluginsByKey(hklm, false, rhinoVersion, IncludeMcNeel));
				}
				bool currentNorviren = false;

				using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
				{
					var user = GetInstalledPluginsByKey(hkcu, true, rhinoVersion, IncludeMcNeel);
					Plugins.AddRange(user);
					// A 64-bit user view with zero entries triggers the 32-bit user lookup below.
					// Any entry found there suppresses that lookup.
					if (user?.Length != 0)
						currentNorviren = true;
				}
				using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
				{
					if (!currentNorviren)
						Plugins.AddRange(GetInstalledPluginsByKey(hkcu, true, rhinoVersion, IncludeMcNeel));
				}
				return Plugins.ToArray();
			}
			catch (Exception e)
			{
				throw new Exception($"GetInstalledPlugins(): {e.Message}");
			}
		}
		/// <summary>
		/// Prefers InstallPath, with System\Rhino.exe appended, and falls back to executable.x64.
		/// Returns null if the key or both values are missing.
		/// </summary>
		private static string SearchSpecificRegKey(string keyName)
		{
			using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
			{
				RegistryKey regkey = hklm.OpenSubKey(keyName);
				if (regkey != null)
				{
					//For Rhino 7
					var ret = regkey.GetValue("InstallPath") as string;
					if (!string.IsNullOrEmpty(ret))
						return Path.Combine(ret, @"System\Rhino.exe");

					//for Rhino 6
					ret = regkey.GetValue("executable.x64") as string;
					if (!string.IsNullOrEmpty(ret))
						return ret;
				}
			}
			return null;
		}
		/// <summary>
		/// Builds a manifest resource name from the assembly name and a relative path. Spaces
		/// become underscores and path separators become dots, so "Plug Ins/a b.rhi" in assembly
		/// Asm becomes "Asm.Plug_Ins.a_b.rhi".
		/// </summary>
		private static string FormatResourceName(Assembly assembly, string resourceName)
		{
			return assembly.GetName().Name + "." + resourceName.Replace(" ", "_")
									  .Replace("\\", ".")
									  .Replace("/", ".");
		}
		/// <summary>
		/// Install Rhinoceros Plugins
		/// </summary>
		public static void InstallPlugins(S3DPlugin plugin, int rhinoVersion, bool? silent = null)
		{
			try
			{
				currentRhinoVersion = rhinoVersion;
				try
				{
					// A plugin without content is filled from the executing assembly's resource of
					// the same name.
					if (plugin.Content == null || plugin.Content.Length == 0)
						plugin.Content = GetResource(plugin.Name);
					string[] rplugin = plugin.Name.Split('.');
					// The file name is taken from the second-to-last dot segment of the resource
					// name, so "X.PlugIns.F12.My_Tool.rhi" gives "My_Tool.rhi". A name without a
					// dot throws here.
					string filename = $@"{rplugin[rplugin.Length - 2]}.rhi";
					string destin;
					// Writes to the temp folder, or to PlugIns under DownloadPath when
					// DownloadPath is set. Any stale file with the same name is replaced.
					destin = Path.GetTempPath();
					if (!string.IsNullOrEmpty(S3DInstallHelper.DownloadPath))
					{
						var plugindir = Path.Combine(S3DInstallHelper.DownloadPath, "Norviren.net", "Installer", "PlugIns");
						if (!Directory.Exists(plugindir))
							Directory.CreateDirectory(plugindir);
						destin = plugindir;
					}

					string plugpath = Path.Combine(destin, filename);
					File.Delete(plugpath);
					File.WriteAllBytes(plugpath, plugin.Content);

					Console.WriteLine($"Registering {filename}...");
					RhiExecStart rhiExec = new RhiExecStart();
					// "/admin" is added only when DownloadPath is set and silent is not true.
					if (string.IsNullOrEmpty( S3DInstallHelper.DownloadPath ) || silent == true)
						rhiExec.RhinoInstall(rhinoVersion, new string[] { "/silent", plugpath });
					else
						rhiExec.RhinoInstall(rhinoVersion, new string[] { "/silent", "/admin",plugpath });

				}
				catch (Exception e)
				{
					// The plugin's ToString returns its ListName, so the message shows the display
					// name.
					throw new Exception($"Deploying {plugin} error: {e.Message}");
				}
			}
			catch (Exception e)
			{
				throw new Exception($"InstallPlugins(): {e.Message}");
			}
		}		
		private static string[] GetInstallers()
		{
			return Caller.GetManifestResourceNames();
		}
		public static void RemoveCurrentInstaller()
		{
			var assembly = Caller;

			#region "Removes the installer entry from the registry"

			RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
			// Each installer's entry is a subkey named by the calling assembly's full name; a
			// missing Norviren.net key makes insKey null.
			RegistryKey insKey = rk.OpenSubKey(@"Software\Norviren.net\", true);
			try
			{
				insKey?.DeleteSubKeyTree(assembly.FullName, false);
			}
			finally
			{
				insKey?.Close();
				rk.Close();
			}
			#endregion 
		}
		/// <summary>
		/// Deletes the registered plugin folder recursively. A null path or an I/O error is
		/// swallowed.
		/// </summary>
		private static void TryRemovePluginFiles(RhinoPluginInfo pluginInfo)
		{
			try
			{
				Directory.Delete(pluginInfo.FolderPath, true);
			}
			catch
			{
			}
		}
		/// <summary>
		/// Checks HKLM 64-bit, HKCU 64-bit and HKCU 32-bit in turn. In each view where the plugin
		/// is found, its key and folder are deleted. Version 0 does nothing.
		/// </summary>
		private static void RemovePlugin(Guid pluginId, int rhinoVersion)
		{
			try
			{
				currentRhinoVersion = rhinoVersion;
				if (currentRhinoVersion == 0 )
					return;
				using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
				{
					RhinoPluginInfo plugin = GetInstalledPlugin(hklm, pluginId, true, currentRhinoVersion);
					if (plugin != null)
					{
						RemovePlugInFromRegistry(hklm, pluginId, currentRhinoVersion);
						TryRemovePluginFiles(plugin);
					}
				}

				using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
				{
					RhinoPluginInfo plugin = GetInstalledPlugin(hkcu, pluginId, true, currentRhinoVersion);
					if (plugin != null)
					{
						RemovePlugInFromRegistry(hkcu, pluginId, currentRhinoVersion);
						TryRemovePluginFiles(plugin);
					}
				}
				using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
				{
					RhinoPluginInfo plugin = GetInstalledPlugin(hkcu, pluginId, true, currentRhinoVersion);
					if (plugin != null)
					{
						RemovePlugInFromRegistry(hkcu, pluginId, currentRhinoVersion);
						TryRemovePluginFiles(plugin);
					}
				}
			}
			catch { }
		}
		/// <summary>
		/// Reads the plugin entries and ids from the zip headers, and removes each listed id from
		/// the registry and disk before returning the entries.
		/// </summary>
		public static S3DPlugin[] GetInstalledPlugins(string ZipFile, int rhinoVersion)
		{
			S3DPlugin[] names = InstallerHelper.ZipHeaders(ZipFile, out Guid[] pluginIds).ToArray();
			if (pluginIds != null)
				foreach (Guid guid in pluginIds)
					RemovePlugin(guid, rhinoVersion);
			return names;
		}
		/// <summary>
		/// Takes every resource whose name contains "PlugIns." and loads its bytes from the given
		/// assembly.
		/// </summary>
		public static S3DPlugin[] GetInstalledPlugins(Assembly assembly)
		{
			var manifestNames = assembly.GetManifestResourceNames();
			List<S3DPlugin> plugins = new List<S3DPlugin>();
			foreach (var name in manifestNames)
			{
				if (name.Contains("PlugIns."))
				{
					S3DPlugin plugin = new S3DPlugin(name);
					
					plugin.Content = GetResource(name, assembly);
					plugins.Add(plugin);
				}
			}
			return plugins.ToArray();
		}
		/// <summary>
		/// Lists matching resources of the executing assembly by name only. Content is loaded later
		/// by InstallPlugins.
		/// </summary>
		public static S3DPlugin[] GetInstalledPlugins()
		{
			var manifestNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
			List<S3DPlugin> plugins = new List<S3DPlugin>();
			foreach (var name in manifestNames)
			{
				if (name.Contains("PlugIns."))
				{
					plugins.Add(new S3DPlugin(name));
				}
			}
			return plugins.ToArray();
		}
		public static void UnpackResource(string ResourceName, string DestinationPath, bool Overwrite = true)
		{
			try
			{
				// The resource is read before the Overwrite check, so a missing resource throws
				// even when the destination file exists.
				byte[] Resource = GetResource(ResourceName);
				if (Resource == null || Resource.Length == 0)
					throw new Exception("Unpack error");
				if (!Overwrite)
					if (File.Exists(DestinationPath))
						return;
				File.WriteAllBytes(DestinationPath, Resource);
			}
			catch (Exception e)
			{
				throw new Exception($"UnpackResource: {ResourceName} {e.Message}");
			}
		}
		public static byte[] GetResource(string resourceName, Assembly Caller = null)
		{
			try
			{
				// The Caller parameter hides the static Caller property, so a null argument falls
				// back to the executing assembly, not to that property.
				var assembly = Caller;
				if (assembly == null)
					assembly = Assembly.GetExecutingAssembly();

				Stream stream = assembly .GetManifestResourceStream(resourceName);
				if (stream == null)
				{
					throw new Exception($"{resourceName} does not found.");
				}

				byte[] result = null;
				using (var binaryReader = new BinaryReader(stream))
				{
					// Reads the whole stream in one call, sized by its Length.
					result = binaryReader.ReadBytes((Int32)stream.Length);
				}

				return result;
			}
			catch (Exception e)
			{
				throw new Exception($"GetResource {e.Message}");
			}
		}

	}
	public class S3DPlugin : S3DFeature
	{
		public S3DPlugin(string resourceName) : base()
		{
			// For "Asm.PlugIns.F12.My_Tool_rhino6_x64.rhi", the segment after PlugIns is "F12".
			// Dropping its first character gives Id 12, and the next segment gives the ListName
			// "My Tool".
			List<string> values = new List<string>(resourceName.Split(".".ToCharArray()));
			int Pindex = values.IndexOf("PlugIns");
			ListName = values[Pindex + 2].Replace("_rhino6_x64", string.Empty).Replace("_", " ");
			Name = resourceName;
			// An id segment that is not numeric after its first character leaves Id at 0 and sets
			// ReadingError instead of throwing.
			if (Int32.TryParse(values[Pindex + 1].Remove(0, 1), out int v))
				Id = v;
			else
				ReadingError = "Invalid Feature ID";
		}
		public int Id { get; set; }
		public string Filename { get; set; }
		public byte[] Content { get; set; }
		public System.IO.Compression.ZipArchiveEntry Entry { get; set; }
		public string ListName { get; private set; }
		public override string ToString()
		{
			return ListName;
		}
	}
}
