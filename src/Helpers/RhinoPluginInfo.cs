/*
 * Holds one Rhino plug-in registry entry. The constructor fixes its id and hive, and the other
 * fields and both dictionaries are filled in after construction. The Is* properties are worked out
 * again on each read, from Organization and from the LoadProtection option.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Norviren.net.Installer.Helpers
{
	/// <summary>
	/// Rhino plugin registry entry
	/// </summary>
	public class RhinoPluginInfo
	{
		public RhinoPluginInfo(Guid plugInId, RegistryHive hive)
		{
			PlugInId = plugInId;
			Hive = hive;
		}
		public Guid PlugInId { get; private set; }
		public RegistryHive Hive { get; private set; }
		public string Organization { get; set; }
		public string RegPath { get; set; }
		public string FolderPath { get; set; }
		public bool JusMe { get; set; }
		public string Name { get; set; }
		public string[] CommandList { get; set; }
		public Dictionary<string, string> PlugIn { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> PluginOptions { get; } = new Dictionary<string, string>();
		/// <summary>
		/// When Organization is null, the lifted comparison null &gt;= 0 is false, so the entry
		/// counts as neither organization. The match is a case-insensitive substring, so
		/// "Norviren.net" matches.
		/// </summary>
		public bool IsNorviren => Organization?.IndexOf("Norviren", StringComparison.OrdinalIgnoreCase) >= 0;
		public bool IsMcNeel => Organization?.IndexOf("McNeel", StringComparison.OrdinalIgnoreCase) >= 0;
		/// <summary>
		/// Rhino does not load a plugin whose LoadProtection option is 2
		/// </summary>
		public bool IsDisabled => PluginOptions.TryGetValue("LoadProtection", out string value) && value == "2";
	}
}
