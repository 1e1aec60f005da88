/*
 * Static installer helpers: reading a feature package into in-memory plugin entries plus a list of
 * GUIDs to uninstall, extracting a zip into a folder, writing embedded manifest resources to disk,
 * and small WPF helpers for repainting and closing a window. ZipHeaders and Unzip each open their
 * archive themselves and share no state. The resource writers read the executing assembly's
 * manifest resources, and CopyHaspDllsTo buffers each resource stream through CopyToMemory before
 * writing it. EmptyDelegate is the only field and is used only by Refresh.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Norviren.net.Installer.Helpers
{
    internal static class InstallerHelper
    {
        /// <summary>
        /// No-op delegate for Refresh; only the dispatcher round trip matters, not what it runs.
        /// </summary>
        private static Action EmptyDelegate = (() => { });

        /// <summary>
        /// Returns one S3DPlugin per archive entry other than uninstall.txt, each holding that
        /// entry's full bytes, and passes the GUIDs listed in uninstall.txt out through toRemove; a
        /// missing or zero-length file yields an empty list and an empty toRemove.
        /// </summary>
        public static List<S3DPlugin> ZipHeaders(string ZipFile, out System.Guid[] toRemove)
        {
            // Assigned first so every early return leaves the out parameter as an empty array.
            toRemove = new System.Guid[0];
            var uninstallIds = new List<Guid>();
            if (!File.Exists(ZipFile))
                return new List<S3DPlugin>();
            // The whole file is loaded here just to reject a zero-length file; the archive itself
            // is read again through a stream below.
            var temp = File.ReadAllBytes(ZipFile);
            if (temp is null || temp.Length == 0)
                return new List<S3DPlugin>();
            List<S3DPlugin> list = new List<S3DPlugin>();
            // if Zip File doesn't starts with F,... are not feature only plugins
            // If this is the case, plugin folder is different
            string fileName = System.IO.Path.GetFileName(ZipFile);
            // Stays 0 when the file name does not start with F, so such packages get the
            // PlugIns.F0 prefix.
            int FeatureNr = 0;
            if (fileName != null && fileName.StartsWith("F", StringComparison.CurrentCultureIgnoreCase))
            {
                // Example: F12.zip splits to F12, the F is dropped and 12 parses; Foo.zip gives
                // oo, which fails to parse and throws.
                var featureNrText = fileName.Split('.')[0].Substring(1);
                if (!int.TryParse(featureNrText, out FeatureNr))
                    throw new Exception(string.Format("Invalid installation file {0}", ZipFile));
            }
            using (Stream fInput = new FileStream(ZipFile, FileMode.Open))
            {
                using (ZipInputStream zipInput = new ZipInputStream(fInput))
                {
                    // The next entry is fetched at the end of the body, after the current entry's
                    // bytes are copied, because ZipInputStream only exposes the data of the
                    // current entry.
                    for (ZipEntry ze = zipInput.GetNextEntry(); ze != null;)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // Reading a ZipInputStream stops at the end of the current entry, so
                            // data holds exactly this entry's decompressed content.
                            zipInput.CopyTo(memoryStream);
                            byte[] data = memoryStream.ToArray();
                            if (ze.Name.Equals("uninstall.txt", StringComparison.OrdinalIgnoreCase))
                            {
                                // Lines are split on the platform newline and empty ones dropped;
                                // lines that are not valid GUIDs are skipped and repeated GUIDs
                                // are kept.
                                foreach (string s in Encoding.UTF8.GetString(data)
                                             .Split(new string[] { System.Environment.NewLine },
                                                 StringSplitOptions.RemoveEmptyEntries))
                                {
                                    Guid currGuid;
                                    if (Guid.TryParse(s, out currGuid))
                                        uninstallIds.Add(currGuid);
                                }
                            }
                            else
                            {
                                // Example: entry a.rhp in F12.zip becomes PlugIns.F12.a.rhp.
                                S3DPlugin newPlugin =
                                    new S3DPlugin($"PlugIns.F{FeatureNr}.{ze.Name}");
                                newPlugin.Content = data;
                                list.Add(newPlugin);
                            }

                            ze = zipInput.GetNextEntry();
                        }
                    }
                }
            }

            toRemove = uninstallIds.ToArray();

            return list;
        }

        /// <summary>
        /// Extracts every entry of ZipFile under DestinationFolder with System.IO.Compression,
        /// creating folders as needed and replacing files that already exist.
        /// </summary>
        public static void Unzip(string ZipFile, string DestinationFolder)
        {
            using (var fileStream = new FileStream(ZipFile, FileMode.Open))
            {
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath collapses segments such as .. so the containment check below
                        // compares the real target.
                        var outFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(DestinationFolder, entry.FullName));
                        // The destination is normalized to end in exactly one separator, so C:\out
                        // does not match C:\outside; an entry resolving outside it stops the whole
                        // extraction with an IOException, and entries written before it stay on
                        // disk.
                        if (!outFile.StartsWith(System.IO.Path.GetFullPath(DestinationFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar))
                            throw new IOException($"{entry.FullName} lies outside {DestinationFolder}");
                        // Runs before the directory-entry check so that folder entries still
                        // produce their folder.
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile));
                        // Name is empty for directory entries such as sub/, which have no content
                        // to write.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;
                        // Deleting first lets FileMode.CreateNew below succeed for files that
                        // already exist.
                        if (System.IO.File.Exists(outFile))
                            System.IO.File.Delete(outFile);
                        if (!System.IO.File.Exists(outFile))
                            using (var outStream = new FileStream(outFile, System.IO.FileMode.CreateNew))
                            using (var entryStream = entry.Open())
                                entryStream.CopyTo(outStream);
                    }
                }
            }
        }

        /// <summary>
        /// Synchronously invokes a no-op at Render priority, so the call returns only after the
        /// dispatcher has processed pending work of Render priority and above, letting the element
        /// repaint during long work on the UI thread.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        /// <summary>
        /// Writes every manifest resource whose name contains HASP into the executing assembly's
        /// folder; a failure on one resource shows a message box and the loop goes on with the
        /// next.
        /// </summary>
        internal static void UnpackHaspFiles()
        {
            string[] haspResources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            string fileLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (string s in haspResources)
            {
                try
                {
                    if (s.Contains("HASP"))
                    {
                        // Example: a resource named A.HASP.b.dll gives a start just past HASP., so
                        // the file is written as b.dll.
                        var start = s.IndexOf("HASP.") + "HASP".Length + 1;
                        var file = s.Substring(start);
                        RhinoPathHelper.UnpackResource(s, System.IO.Path.Combine(fileLocation, file), false);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unpacking Hasp files error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Full path of the executing assembly file itself, not its folder.
        /// </summary>
        public static string CurrentSwLocation => System.Reflection.Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Silent closes at once; otherwise the window closes only when the user answers Yes to the
        /// prompt.
        /// </summary>
        public static void Cancel(Window window, bool Silent = false)
        {
            if (!Silent)
            {
                if (MessageBox.Show("Do you really wish to cancel current installation?", "Norviren.net",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    window.Close();
                }
            }
            else
                window.Close();
        }

        /// <summary>
        /// Copies the rest of input in 8 KB chunks and rewinds the result to position 0 so callers
        /// read it from the start; input itself is not disposed here.
        /// </summary>
        public static MemoryStream CopyToMemory(Stream input)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[8192];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, count);
            }
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Writes embedded .dll resources into path and embedded .exe resources into
        /// DownloadPath\Norviren.net\Installer, naming each file by removing the
        /// Norviren.net.Installer.Installer. prefix from the resource name.
        /// </summary>
        public static void CopyHaspDllsTo(string path)
        {
            Assembly assembly = Assembly.GetAssembly(typeof(InstallerHelper));
            foreach (var item in assembly
                         .GetManifestResourceNames())
            {
                if (item.EndsWith(".dll"))
                {
                    try
                    {
                        var source = assembly.GetManifestResourceStream(item);
                        if (source != null)
                        {
                            var target = CopyToMemory(source);
                            // Example: Norviren.net.Installer.Installer.x.dll is written as x.dll;
                            // names without that prefix keep their full resource name.
                            var dllString = item.Replace("Norviren.net.Installer.Installer.", string.Empty);
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(path, dllString), target.ToArray());
                        }
                    }
                    catch
                    {
                    }
                }
                if (item.EndsWith(".exe"))
                {
                    try
                    {
                        var source = assembly.GetManifestResourceStream(item);
                        if (source != null)
                        {
                            var target = CopyToMemory(source);
                            var exeString = item.Replace("Norviren.net.Installer.Installer.", string.Empty);
                            // This target folder is not created here; Worker_DoWork in Items
                            // creates it when DownloadPath is set.
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(S3DInstallHelper.DownloadPath, "Norviren.net", "Installer", exeString), target.ToArray());
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
    }
}
