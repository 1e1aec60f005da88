/*
 * Static helper used by the installer windows: it checks the host installation and the Sentinel
 * key, reads feature and notice lists from a server, tracks local feature versions and raises the
 * installer's lifecycle events. StartInstaller validates the requested version, resets shared
 * state (LocalFeatures, CallingAssembly, CheckUpdates) and opens MainWindow, which with InsertKey
 * calls back into SentinelEnvironment, CheckKey, GetRhinoPath and InstallationExitInvoke.
 * CheckUpdates is global: it decides whether download errors are shown in a message box and
 * whether UpdateFeatureAvailable compares versions at all. Path lookups, plugin installs and
 * feature-version storage are passed on to RhinoPathHelper and InstHelper.
 */
using Norviren.net.Installer.Helpers;
using Norviren.net.Installer.InstallerControls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Norviren.net.Installer
{
    public class S3DInstallHelper
    {
        private static List<string> LOAD_ASSEMBLIES = new List<string> { "hasp_net_windows.dll", "ICSharpCode.SharpZipLib.dll" };
        /// <summary>
        /// FeatureFile for F feature.101.102
        /// </summary>
        /// <param name="fileName">Feature file download</param>
        public static int FeatureFile(string fileName)
        {
            // Example: "C:\dl\F12.1.0.3.5.7z" becomes "F12.1.0.3.5", Trim drops the F (and any F
            // at the end), and the first part gives 12; a non-numeric first part gives 0.
            int id;
            if (int.TryParse(Path.GetFileNameWithoutExtension(fileName).Trim('F').Split('.')[0], out id))
                return id;
            else
                return 0;
        }
        /// <summary>
        /// Check 7Z file name
        /// </summary>
        /// <param name="fileName">7Z feature file name</param>
        public static bool CheckName(string fileName)
        {
            // A valid name is all numeric after trimming F and has either one part ("F12") or five
            // ("F12.1.0.3.5"); "F12.1.0" with three parts, or an empty part, fails.
            var aux = Path.GetFileNameWithoutExtension(fileName).Trim('F').Split('.');
            int n;
            if (aux.Length == 1 || aux.Length == 5)
            {
                foreach (string item in aux)
                {
                    if (!int.TryParse(item, out n))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// MainWindow.Next copies DLLs into the directory of the path returned here.
        /// </summary>
        public static string GetRhinoPath(int rhinoVersion)
        {
            return RhinoPathHelper.GetRhinoExePath(rhinoVersion);
        }

        /// <summary>
        /// Check for updates
        /// </summary>
        public static bool CheckUpdates { get; set; }
        /// <summary>
        /// Set plugin
        /// </summary>
        /// <param name="CheckUpdates">Check for plugin updates</param>
        public static void SetPlugin(bool CheckUpdates = false)
        {
            // Only sets the flag; StartInstaller later forces it back to true.
            S3DInstallHelper.CheckUpdates = CheckUpdates;
        }
        internal static S3DExtFeature[] RemoteFeatures { get; set; }
        /// <summary>
        /// StartInstaller resets this to an empty array on every start.
        /// </summary>
        internal static S3DExtFeature[] LocalFeatures { get; set; }


        public static S3DPlugin[] GetPluings(string File,int rhinoVersion)
        {
            return RhinoPathHelper.GetInstalledPlugins(File, rhinoVersion);
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        public static void InstallPlugin(S3DPlugin plugin, int rhinoVersion, bool? silent=null)
        {
            RhinoPathHelper.InstallPlugins(plugin,rhinoVersion, silent);
        }

        public static int CheckRhinoInstances() {
            int r = 0;
            // Counts each process whose name contains "Rhino" (case-sensitive), so any process
            // with that text in its name is counted.
            Process[] processlist = Process.GetProcesses();
            foreach (Process process in processlist)
            {
                if (process.ProcessName.Contains("Rhino"))
                {
                    r += 1;
                }
            }
            return r;
        }

        public static event EventHandler InstallationEndStatus;
        public static event EventHandler InstallationExit;
        internal static event EventHandler CloseInstallWindow;
        /// <summary>
        /// Public trigger for the internal CloseInstallWindow event; the sender is a fresh object,
        /// not this class.
        /// </summary>
        public static void RunCloseInstallWindow()
        {
            CloseInstallWindow?.Invoke(new object(),EventArgs.Empty);
        }
        /// <summary>
        /// Both raisers pass a null sender; MainWindow.OnClosed calls InstallationExitInvoke.
        /// </summary>
        internal static void InstallationEndStatusInvoke()
        {
            InstallationEndStatus?.Invoke(null, new EventArgs());
        }
        internal static void InstallationExitInvoke()
        {
            InstallationExit?.Invoke(null, new EventArgs());
        }

        public static Assembly CallingAssembly
        {
            get;
            private set;
        }

        public static void StartInstaller(Assembly callingAssembly, int rhinoVersion, bool ResetUpdates = false, bool showDialog = false)
        {
            // -1 means no specific version, so at least one installation must exist; otherwise
            // that version's executable must exist. Either failure throws before any shared state
            // is changed.
            if (rhinoVersion == -1)
            {
                if (RhinoPathHelper.GetRhinoVersions().Length == 0)
                {
                    throw new Exception("No McNeel Rhinoceros installations found. Please, ensure the software is correctly installed before to continue.");
                }
            }
            else
            {
                if (!File.Exists(RhinoPathHelper.GetRhinoExePath(rhinoVersion)))
                {
                    throw new Exception(string.Format("McNeel Rhinoceros {0}.0 not found. Please, ensure the software is correctly installed before to continue.", rhinoVersion));
                }
            }
            // Each start clears LocalFeatures and forces CheckUpdates to true, overriding an
            // earlier SetPlugin(false).
            LocalFeatures = new S3DExtFeature[0];
            S3DInstallHelper.CallingAssembly = callingAssembly;
            S3DInstallHelper.CheckUpdates = true;
            if (ResetUpdates)
                InstHelper.ResetUpdates();

            var wnd = new MainWindow(rhinoVersion);
            // showDialog chooses a blocking modal run over a modeless Show.
            wnd.Topmost=true;
            if (showDialog)
                wnd.ShowDialog();
            else
                wnd.Show();
        }

        /// <summary>
        /// Check for Sentinel enviroment installed
        /// </summary>
        public static bool SentinelEnvironment
        {
            get
            {
                // Not cached, so every read, such as each timer tick in InsertKey, checks again.
                return InstHelper.IsSentinelEnviromentInstalled();
            }
        }
        /// <summary>
        /// Check dll for Sentinel installed
        /// </summary>
        public static bool Dll4HaspInstalled
        {
            get
            {
                return InstHelper.DllInstalled();
            }
        }
        /// <summary>
        /// Check key
        /// </summary>
        public static bool CheckKey()
        {
            try
            {

                var s = new Hasp0();
                s.FlushLicense();
                // Only an OK status after FlushLicense counts as a present key; every other
                // status, and any exception from Hasp0, gives false.
                if (Hasp0.HASP_STATUS_CODE.HASP_STATUS_OK == s.Status)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Get notices from server
        /// </summary>
        /// <param name="url">URL Path to read notices</param>

        public static S3DNotices[] GetNotices(string url)
        {
            XmlTextReader reader = null;
            List<S3DNotices> notices = new List<S3DNotices>();
            try
            {
                // Load the reader with the data file.
                reader = new XmlTextReader(string.Format("{0}/notices.xml", url));
                reader.DtdProcessing = DtdProcessing.Ignore;

                reader.MoveToContent();
                string elementName = "";
                string featureValue = "";
                string versionValue = "0.0.0.0";
                string linkValue = "";
                string id = null;
                int n;
                // A root other than notices is not an error: the loop is skipped and an empty
                // array is returned.
                if ((reader.NodeType == XmlNodeType.Element) &&
                    (reader.Name == "notices"))
                {
                    while (reader.Read())
                    {
                        // Check if the node type is an element.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Attributes come from the most recent element start, so text is
                            // paired with its nearest element; a missing attribute gives null,
                            // replacing the initial defaults.
                            elementName = reader.Name;
                            featureValue = reader.GetAttribute("feature");
                            versionValue = reader.GetAttribute("version");
                            linkValue = reader.GetAttribute("link");
                            id = reader.GetAttribute("id");

                        }
                        else
                        {
                            // Text is kept only when the latest element was a notice with an
                            // integer feature attribute, e.g. <notice feature="12"
                            // id="3">text</notice> gives Feature 12 and Id 3.
                            if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue) &&
                                elementName == "notice" &&
                                !string.IsNullOrEmpty(featureValue) &&
                                int.TryParse(featureValue, out n))
                            {
                                S3DNotices feat = new S3DNotices();

                                feat.Feature = n;
                                feat.Text = reader.Value;
                                feat.Version = versionValue;
                                feat.Link = linkValue;

                                if(!string.IsNullOrEmpty(id) && int.TryParse(id,out int idInt))
                                {
                                    feat.Id = idInt;
                                }                                

                                notices.Add(feat);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any network or XML error returns an empty array; the message box appears only
                // while CheckUpdates is true, and the finally block still closes the reader.
                string msg = string.Format("GetNotices(): Getting online info: {0}. \r\nTry later.", ex.Message);
                if (S3DInstallHelper.CheckUpdates)
                    MessageBox.Show(msg, "Norviren.net", MessageBoxButton.OK, MessageBoxImage.Error);
                return new S3DNotices[0];
            }
            finally
            {
                //~ Closing the XML Reader when we are done reading.
                if (reader != null)
                    reader.Close();
            }

            return notices.ToArray();
        }
        /// <summary>
        /// Get feature from server.
        /// </summary>
        /// <param name="url">URL path</param>
        /// <param name="rhinoVersion">Rhino Version</param>
        /// <returns>Array of S3DExtFeatures</returns>
        public static S3DExtFeature[] GetFeatures(string url, int rhinoVersion = -1)
        {
            XmlTextReader reader = null;
            Dictionary<int, S3DExtFeature> features = new Dictionary<int, S3DExtFeature>();
            try
            {
                // Load the reader with the data file.
                reader = new XmlTextReader(string.Format("{0}/features.xml", url));
                reader.DtdProcessing = DtdProcessing.Ignore;

                reader.MoveToContent();
                string elementName = "";
                string idValue = "";
                string versionValue = "0.0.0.0";
                if ((reader.NodeType == XmlNodeType.Element) &&
                    (reader.Name == "features"))
                {
                    while (reader.Read())
                    {
                        // Check if the node type is an element.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            elementName = reader.Name;
                            idValue = reader.GetAttribute("id");
                            versionValue = reader.GetAttribute("version");
                        }
                        else
                        {
                            int id;
                            if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue) && elementName == "feature" &&
                                !string.IsNullOrEmpty(idValue) && int.TryParse(idValue, out id))
                            {
                                // Once an id has been added, later entries with that id are
                                // ignored whatever their version.
                                if (!features.ContainsKey(id))
                                {
                                    S3DExtFeature feat = new S3DExtFeature();
                                    feat.Id = id;
                                    feat.Name = reader.Value;
                                    feat.Version = versionValue;
                                    int num;
                                    if (int.TryParse(versionValue?.Split('.')[0], out num))
                                    {
                                        if(rhinoVersion==6 && num < 7 || num == rhinoVersion || rhinoVersion == -1)
                                        {
                                            features.Add(id, feat);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // As in GetNotices, failure yields an empty array and shows a message only when
                // CheckUpdates is true.
                string msg = string.Format("GetFeatures(): Getting online info: {0}. \r\nTry later.", ex.Message);
                if (S3DInstallHelper.CheckUpdates)
                    MessageBox.Show(msg, "Norviren.net", MessageBoxButton.OK, MessageBoxImage.Error);
                return new S3DExtFeature[0];
            }
            finally
            {
                //~ Closing the XML Reader when we are done reading.
                if (reader != null)
                    reader.Close();
            }

            return new List<S3DExtFeature>(features.Values).ToArray();
        }
        /// <param name="LocalVersion">Local Feature Version</param>
        /// <param name="RemoteVersion">Remote Feature Version</param>
        public static bool UpdateFeatureAvailable(int LocalVersion, int RemoteVersion)
        {
            // With CheckUpdates off every feature counts as updatable; otherwise only a strictly
            // higher remote version does, so 3 against 3 gives false.
            if (!S3DInstallHelper.CheckUpdates)
                return true;
            return LocalVersion < RemoteVersion;
        }

        /// <summary>
        /// Get current Notice Version
        /// </summary>
        public static string CurrentLocalNoticeVersion(int Id)
        {
            // Feature keys are F plus the id, e.g. 12 becomes "F12".
            return InstHelper.GetLocalFeatureRelease(string.Format("F{0}", Id));
        }

        /// <summary>
        /// Get current local version of a feature
        /// </summary>
        public static string CurrentLocalVersion(S3DExtFeature Feature)
        {
            string current = InstHelper.GetLocalFeatureRelease(string.Format("F{0}", Feature.Id));
            if (!string.IsNullOrEmpty(current))
            {
                return current;
            }
            return "0.0.0.0";
        }
        private static Dictionary<string,string> _Updated;
        public static Dictionary<string, string> Updated 
        {
            // Created on first read so callers never get null; it maps each feature key versioned
            // during this run to its version.
            get
            {
                if(_Updated==null)
                {
                    _Updated=new Dictionary<string, string>();
                }
                return _Updated;
            }
            private set
            {
                if (_Updated == null)
                {
                    _Updated = new Dictionary<string, string>();
                }
                _Updated=value;
            }
        }
        public static object t { get; private set; }

        /// <summary>
        /// Set a current version to a feature
        /// </summary>
        public static void SetCurrentVersion(S3DExtFeature Feature)
        {
            // Only features listed among the key features are written; any other feature is
            // ignored without error.
            var nList = InstHelper.GetKeyFeatures();
            var key = string.Format("F{0}", Feature.Id);
            if (nList.Contains(key))
            {
                InstHelper.SetLocalFeatureRelease(key, Feature.Version);
                // The first version stored for a key in this run stays in Updated, while the local
                // release is overwritten on every call.
                if (!Updated.ContainsKey(key))
                {
                    Updated.Add(key,Feature.Version);
                }
            }
        }
        /// <summary>
        /// Check connection
        /// </summary>
        /// <param name="URL">URL</param>
        public static bool HasConnection(string URL)
        {
            try
            {

                Uri url = new Uri(URL);

                // Only the host is probed, over plain http; the scheme, port, path and query of
                // URL are dropped.
                System.Net.WebRequest myRequest = System.Net.WebRequest.Create(string.Format("http://{0}", url.Host));
                try
                {
                    // GetResponse throws for failed requests and HTTP error statuses, which return
                    // false here; an invalid or null URL is caught by the outer handler.
                    myRequest.GetResponse().Close();
                    myRequest = null;

                    return true;
                }
                catch
                {
                    myRequest = null;
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// It stores the path where the downloads of the extensions packages are stored.
        /// The default value is C:\Program Files\Common Files
        /// </summary>
        public static string DownloadPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);

    }
    /// <summary>
    /// One notice read by GetNotices; Version and Link are null when their attributes are missing,
    /// and Id stays null unless the id attribute is an integer.
    /// </summary>
    public class S3DNotices
    {
        public int Feature { get; set; }
        public string Text { get; set; }
        public string Version { get; set; }
        public string Link { get; set; }
        public int? Id { get; set; }
    }
}
