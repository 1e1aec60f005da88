/*
 * Handles installer bookkeeping in the current user's registry, removes Rhino plugin registry
 * trees and toolbar .rui files, and checks license-key features. Plugin lookups go through
 * RhinoPathHelper, and a negative Rhino version makes GetInstalledPlugins merge the results of
 * every detected version. Installation status, install path and per-feature releases are string
 * values under one current-user key, written by WriteSpecificRegKey and read by
 * ReadSpecificRegKey. Key checks reach S3DFeature.GetActiveFeatures through a wrapper that turns
 * any failure into empty arrays. CheckKeyIsIn can show a modal InsertKey dialog before it reads
 * the features a second time.
 */
using Norviren.net.HASP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Security.Principal;
using Norviren.net.Installer.InstallerControls;
using System.Windows;

namespace Norviren.net.Installer.Helpers
{
    public class InstHelper
    {
		/// <summary>
		/// Deletes the plugin's own Name.rui, then a file with each listed .rui file name, all from
		/// the per-user roaming UI\Plug-ins folder of that Rhino version. Only the file names of
		/// ruiFiles are used, so the copies inside the plugin folder stay.
		/// </summary>
		private static void RemoveRuiFiles(RhinoPluginInfo rhinoPluginInfo, IEnumerable<string> ruiFiles, int rhinoVersion)
		{
			try
			{
				// For example, rhinoVersion 7 resolves to
				// ApplicationData\McNeel\Rhinoceros\7.0\UI\Plug-ins.
				string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), $@"McNeel\Rhinoceros\{rhinoVersion}.0\UI\Plug-ins");
				string pluginRuiFilename = rhinoPluginInfo.Name + ".rui";
				string filename= Path.Combine(folder, pluginRuiFilename);
				if (File.Exists(filename))
					File.Delete(filename);
				foreach (string rui in ruiFiles)
				{
					pluginRuiFilename = Path.GetFileName(rui);
					filename = Path.Combine(folder, pluginRuiFilename);
					if (File.Exists(filename))
						File.Delete(filename);
				}

			}
			catch (Exception e)
			{
				// The original exception is kept as the inner exception, so the caller still gets
				// the underlying I/O error.
				throw new Exception("RemoveRuiFiles: " + e.Message, e);

			}

		}
		public static void RemoveRuiFiles(int rhinoVersion)
		{
			// Passing false leaves McNeel plugins out, so only Norviren plugins have their toolbar
			// files removed.
			RhinoPluginInfo[] rhinoPlugins = RhinoPathHelper.GetInstalledPlugins(rhinoVersion, false);
			if (rhinoPlugins == null)
				return;
			if (rhinoPlugins.Length == 0)
				return;
			foreach (RhinoPluginInfo rhinoPluginInfo in rhinoPlugins)
			{
				try
				{
					// A plugin whose registered folder no longer exists is skipped, so its roaming
					// .rui copies are left in place.
					if (!Directory.Exists(rhinoPluginInfo.FolderPath))
						continue;
					//*.rui
					string[] ruifiles = Directory.GetFiles(rhinoPluginInfo.FolderPath, "*.rui", SearchOption.AllDirectories);
					InstHelper.RemoveRuiFiles(rhinoPluginInfo, ruifiles, rhinoVersion);

				}
				catch (Exception e)
				{
					throw new Exception("Clean: -> " + e.Message);
				}
			}

		}
		/// <summary>
		/// Builds a Rhino command string that loads RhinoScript.rhp from the Plug-ins folder next
		/// to the exe's parent folder. For example, C:\R\System\Rhino.exe gives
		/// C:\R\Plug-ins\RhinoScript.rhp. If no exe path is registered, the path is null and
		/// Path.Combine throws before the existence check runs.
		/// </summary>
		public static string RhinoScriptInstall(int rhinoVersion)
		{
			string rhino = RhinoPathHelper.GetRhinoExePath(rhinoVersion);
			string rhinoscript = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(rhino)), "Plug-ins"), "RhinoScript.rhp");
			if (System.IO.File.Exists(rhinoscript))
				return String.Format( "-_options _p _l _f \"{0}\" _enter _enter", rhinoscript);
			throw new Exception("Missing RhinoScript.rhp");
		}
		public static bool IsFirstIntall { get => RhinoPathHelper.IsFirstInstall(); }

		/// <summary>
		/// Returns true only if at least one rhinoscript entry exists and none of them is disabled.
		/// </summary>
		public static bool CheckRhinoScriptEnabled(int rhinoVersion)
		{
			var scripts = GetRhinoScript(rhinoVersion);
			foreach (var script in scripts)
			{
				if (script.IsDisabled)
					return false;
			}
			if (scripts.Length == 0)
				return false;
			return true;
		}
		public static RhinoPluginInfo[] GetRhinoScript(int rhinoVersion)
		{
			// McNeel entries are included because the filter below keeps only entries with
			// IsMcNeel set.
			RhinoPluginInfo[] rhinoPlugins = InstHelper.GetInstalledPlugins(rhinoVersion, true);
			List<RhinoPluginInfo> rhinoscripts = new List<RhinoPluginInfo>();
			try
			{
				// An exception during filtering, such as an entry with a null Name, ends the loop
				// and returns the entries matched so far.
				foreach (var item in rhinoPlugins)
					if (item.Name.Equals("rhinoscript", StringComparison.CurrentCultureIgnoreCase) && item.IsMcNeel)
						rhinoscripts.Add(item);
			}
			catch 
			{ 
			}
			return rhinoscripts.ToArray();
		}
		/// <summary>
		/// Deletes each plugin's registry tree from its own hive in the 64-bit view. A failure is
		/// swallowed per plugin, so the remaining plugins are still processed.
		/// </summary>
		public static void CleanPlugins(RhinoPluginInfo[] Plugins, bool OnlyNorviren = true)
		{

			foreach (RhinoPluginInfo plugin in Plugins)
			{
				if (plugin == null)
					continue;
				// With OnlyNorviren false, every non-null plugin's registry tree is deleted.
				if (!plugin.IsNorviren && OnlyNorviren)
					continue;

				try
				{
					using (RegistryKey baseKey = RegistryKey.OpenBaseKey(plugin.Hive, Microsoft.Win32.RegistryView.Registry64))
					{
						// RegPath holds a full key name from RegistryKey.ToString, so the hive
						// prefix is stripped to make it relative to baseKey. For example,
						// HKEY_CURRENT_USER\Software\X becomes Software\X.
						string regPath = plugin.RegPath?.Replace(@"HKEY_LOCAL_MACHINE\", "");
						if (plugin.Hive == RegistryHive.CurrentUser)
							regPath = plugin.RegPath?.Replace(@"HKEY_CURRENT_USER\", "");
						baseKey.DeleteSubKeyTree(regPath, false);
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// A negative rhinoVersion concatenates the plugin lists of all versions from
		/// GetRhinoVersions, without removing duplicates.
		/// </summary>
		public static RhinoPluginInfo[] GetInstalledPlugins(int rhinoVersion, bool IncludeMcNeel = false)
		{
			if (rhinoVersion < 0)
			{
				List<RhinoPluginInfo> Plugins = new List<RhinoPluginInfo>();
				var rhinoVersions = RhinoPathHelper.GetRhinoVersions();
				foreach (int version in rhinoVersions)
				{
					RhinoPluginInfo[] current = RhinoPathHelper.GetInstalledPlugins(version, IncludeMcNeel);
					Plugins.AddRange(current);
				}
				return Plugins.ToArray();
			}
			return RhinoPathHelper.GetInstalledPlugins(rhinoVersion, IncludeMcNeel);

		}

		/// <summary>
		/// Check Hasp Key is in.
		/// </summary>
		/// <returns>The status of the key check</returns>
		public static HaspKeyStatusRequest CheckKeyIsIn(out string[] FeatureNames, out string[] ids)
		{

			//check if key is in
			int[] features = GetActiveFeatures(out FeatureNames, out ids);
			if (!DllInstalled())
				return HaspKeyStatusRequest.DriversNotFound;
			// With no active features, the user gets a topmost modal prompt to insert the key, and
			// Cancel aborts.
			if (features.Length == 0 && DllInstalled())
			{
				InsertKey insertKey = new InsertKey() { Topmost = true };
				insertKey.ShowDialog();
				if (insertKey.Cancel)
					return HaspKeyStatusRequest.Abort;
			}
			// Features are read a second time after the prompt, and Ok needs at least one feature.
			features = GetActiveFeatures(out FeatureNames, out ids);
			if (features.Length != 0)
				return HaspKeyStatusRequest.Ok;
			return HaspKeyStatusRequest.NoFeaturesFound;
		}

		public enum HaspKeyStatusRequest
		{
			DriversNotFound,
			Ok,
			NoFeaturesFound,
			Abort
		}
		/// <summary>
		/// RhinoPathHelper.IsFirstInstall probes its own copy of this path, so both definitions
		/// must stay the same.
		/// </summary>
		private static string NorvirenRegistryRootFeatures => $@"{NorvirenRegistryRoot}\InstalledFeatures";
		private static string NorvirenRegistryRoot => $@"Software\Norviren.net\Installer";
		public static bool InstallationOnGoing()
		{
			string result = ReadSpecificRegKey(NorvirenRegistryRoot, $@"Status");
			// Only the exact value "1" means an installation is in progress. A missing or
			// different value returns false.
			if (string.Equals(result, "1"))
				return true;
			return false;
		}
		public static void SetInstallationDone()
		{
			WriteSpecificRegKey(NorvirenRegistryRoot, $@"Status", "0");
		}
		public static void SetInstallationOnGoing()
		{
			WriteSpecificRegKey(NorvirenRegistryRoot, $@"Status", "1");
		}
		public static void SetLocalFeatureRelease(string Feature, string LocalRelease)
		{
			try
			{
				WriteSpecificRegKey(NorvirenRegistryRootFeatures, Feature, LocalRelease);
			}
			catch 
			{ 
			}
		}
		/// <summary>
		/// Deleting the features subkey makes RhinoPathHelper.IsFirstInstall return true again.
		/// DeleteSubKey throws if the key is missing or has subkeys, and that error is swallowed.
		/// </summary>
		public static void ResetUpdates()
		{
			try
			{
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(NorvirenRegistryRootFeatures);
			}
			catch 
			{
			}
		}
		public static string GetLocalFeatureRelease(string Feature)
		{
			try
			{
				string ret = ReadSpecificRegKey(NorvirenRegistryRootFeatures, Feature);
				if (string.IsNullOrEmpty(ret))
					return "0.0.0.0";
				return ret;
			}
			catch
			{
				// A read failure returns a fixed release string that differs from the not-found
				// default.
				return "100.100.100.100";
			}
		}
		/// <summary>
		/// Opens the current-user key for writing and creates it if missing, then stores the value
		/// as a string.
		/// </summary>
		private static void WriteSpecificRegKey(string path, string keyName, string value)
		{
			RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
			if (key == null)
			{
				key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
			}
			key?.SetValue(keyName, value);
			key?.Close();
		}

		private static string ReadSpecificRegKey(string path, string keyName)
		{
			using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, false))
				return key?.GetValue(keyName) as string;
		}
		/// <summary>
		/// Pairs each active feature number with the description at the same index and names it "F"
		/// plus the number, so 12 becomes "F12".
		/// </summary>
		public static S3DInstallFeatureCollection GetKeyFeatures()
		{
			S3DInstallFeatureCollection features = new S3DInstallFeatureCollection();
			try
			{
				int[] lfeatures = GetActiveFeatures(out string[] descriptions, out string[] ids);
				if (lfeatures.Length > 0)
				{
					int i = 0;
					foreach (int f in lfeatures)
						features.Add(new S3DInstallFeature { Description = descriptions[i++], Feature = $"F{f}" });
				}
			}
			catch (Exception e)
			{
				throw new Exception("GetKeyFeatures(): " + e.Message);
			}
			return features;
		}
		public static int[] GetActiveFeatures(out string[] FeatureNames, out string[] ids)
		{
			int[] ret = new int[0];
			// The out arrays are preset to empty so callers get arrays even when the S3DFeature
			// call fails.
			FeatureNames = ids = new string[0];
			try
			{
				ret = S3DFeature.GetActiveFeatures(out FeatureNames, out ids);
			}
			catch 
			{
				ret = new int[0];

			}

			return ret;
		}
		public static bool CheckIsValidFeature(int FeatureId, out string Error)
		{
			HaspF key = new HaspF(FeatureId);
			var Status = key.FlushLicense();
			Error = string.Empty;
			// A FlushLicense status of zero counts as valid. Any other status is returned by name
			// in Error.
			if ((int)Status == 0)
				return true;
			Error = Status.ToString();
			return false;
		}

		public static bool DllInstalled()
		{
			return true;
		}
		public static bool IsSentinelEnviromentInstalled()
		{
			// Reports whether any local TCP listener is bound to port 1947.
			return IsBusy(1947);
		}
		public static void SetCurrentInstallPath(string path)
		{
			WriteSpecificRegKey(NorvirenRegistryRoot, $@"Path", path);
		}
		public static string GetCurrentInstallPath()
		{
			return ReadSpecificRegKey(NorvirenRegistryRoot, $@"Path");
		}

		private static bool IsBusy(int port)
		{
			// Checks every active TCP listener on all local addresses and compares only the port.
			IPEndPoint[] endPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

			if (endPoints == null || endPoints.Length == 0) return false;

			for (int i = 0; i < endPoints.Length; i++)
			{
				if (endPoints[i].Port == port) return true;
			}

			return false;
		}

	}


    /// <summary>
    /// Exposes S3DFeature's constructors so that CheckIsValidFeature can build a feature from its
    /// id.
    /// </summary>
    class HaspF : S3DFeature
    {
		public HaspF() {  }
		public HaspF(int FeatureId) : base(FeatureId) { }
	}
}
