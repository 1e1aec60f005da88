/*
 * Wizard page that finds remote features newer than the installed ones and enabled on the user's
 * key, then downloads and installs them. OnShow fills the lists through AddItems, which leaves the
 * chosen features in toUpdate and features. OnNextClick blocks the normal advance, and
 * OnHide(false) starts a BackgroundWorker whose Worker_DoWork downloads each feature one at a
 * time, asks RhinoPathHelper for the plugins in each package, installs them and records new
 * versions. Download events update the feature progress bar and clear the static isBusy flag the
 * worker waits on. Worker_RunWorkerCompleted then shows the error or advances the wizard.
 */
using Norviren.net.Installer.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Norviren.net.Installer.InstallerControls
{
    /// <summary>
    /// Interaction logic for Items.xaml
    /// </summary>
    public partial class Items : UserControl, IS3DInstallationForm
    {
        /// <summary>
        /// Shared by Worker_DoWork and client_DownloadFileCompleted: set before each download and
        /// cleared when it completes, so the worker knows when to move to the next feature.
        /// </summary>
        private static bool isBusy;
        private System.Threading.Timer timer;
        private string tempFile;
        private int currentFeature;
        /// <summary>
        /// Features queued by AddItems for download, in the order GetActiveFeatures returned their
        /// numbers.
        /// </summary>
        private List<S3DExtFeature> toUpdate;
        private TimeoutWebClient client;
        /// <summary>
        /// One Token per download attempt; read after all downloads to decide what to install and
        /// which versions to record.
        /// </summary>
        private List<Token> tokens;
        /// <summary>
        /// Right-click count on the progress bar, reset in AddItems.
        /// </summary>
        private int counter;

        /// <summary>
        /// Folder of S3DInstallHelper.CallingAssembly when it is set, otherwise of the executing
        /// assembly; empty when no location is available.
        /// </summary>
        private string folder
        {
            get
            {
                string configPath = System.Reflection.Assembly.GetExecutingAssembly()?.Location;
                if (S3DInstallHelper.CallingAssembly != null)
                    configPath = S3DInstallHelper.CallingAssembly.Location;
                return string.IsNullOrEmpty(configPath) ? string.Empty : Path.GetDirectoryName(configPath);
            }
        }

        /// <summary>
        /// Remote features that are newer than the local version and valid for the key, keyed by
        /// feature Id; rebuilt on every AddItems.
        /// </summary>
        private Dictionary<int, S3DExtFeature> features = new Dictionary<int, S3DExtFeature>();
        /// <summary>
        /// Base address passed to GetFeatures; each package is fetched from it plus /FileName.
        /// </summary>
        private string url = "https://downloads.example/download";

        public Items(MainWindow ParentWindow)
        {
            this.ParentWindow = ParentWindow;
            InitializeComponent();
        }

        private void ParentWindow_OnBeforeNext(object sender, EventArgs e)
        {
        }

        void IS3DInstallationForm.OnPreviousClick()
        {
        }

        public MainWindow ParentWindow { get; set; }
        public IS3DInstallationForm PreviousControl { get; set; }
        public IS3DInstallationForm NextControl { get; set; }

        public bool IsLastPage => false;

        private string RunDownload(S3DExtFeature Feature)
        {
            tempFile = Path.GetTempFileName();
            // File's URL.
            string remoteUri = $"{url}/{Feature.FileName}";
            // File to download.
            string fileName = Path.Combine(folder, Feature.FileName);
            Token token = new Token(Feature, tempFile);
            client = new TimeoutWebClient(TimeSpan.FromMinutes(1));
            client.DownloadFileCompleted += client_DownloadFileCompleted;
            client.DownloadProgressChanged += client_DownloadProgressChanged;

            // start downloading to temp file name
            client.DownloadFileAsync(new Uri(remoteUri), tempFile, token);

            do
            {
            } while (client.IsBusy);

            return fileName;
        }

        private async void RunDownload()
        {
            const int limit = 1;

            ConcurrentQueue<S3DExtFeature> urls = new ConcurrentQueue<S3DExtFeature>(toUpdate);

            var tasks = new List<Task>();

            for (var i = 0; i < limit; ++i)
            {
                tasks.Add(Task.Run(() =>
                {
                    while (true)
                    {
                        if (!urls.TryDequeue(out var uri))
                            break;

                        RunDownload(uri);
                    }
                }));
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Only a forward move starts work: the overall bar is reset to 0–100 and a
        /// BackgroundWorker with progress reporting runs Worker_DoWork; a move back does nothing.
        /// </summary>
        public void OnHide(bool Previous)
        {
            if (!Previous)
            {
                timer = new System.Threading.Timer(callBack, 0, 0, 100);
                PBar.Minimum = 0;
                PBar.Maximum = 100;
                PBar.Value = 0;
                BackgroundWorker Worker = new BackgroundWorker();
                Worker.WorkerReportsProgress = true;
                Worker.DoWork += Worker_DoWork;
                Worker.ProgressChanged += Worker_ProgressChanged;
                Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
                Worker.RunWorkerAsync();
            }
        }

        private void callBack(object state)
        {
        }

        public void OnShow()
        {
            AddItems();
        }

        /// <summary>
        /// Rebuilds all three lists and the selection state; any failure ends the method with a
        /// single message box, keeping whatever was added up to that point.
        /// </summary>
        private void AddItems()
        {
            lstItemsFound.Items.Clear();
            lstItemsError.Items.Clear();
            lstFeatures.Items.Clear();
            counter = 0;
            lstItemsError.Visibility = Visibility.Hidden;
            List<S3DExtFeature> localFeatures = new List<S3DExtFeature>();
            features = new Dictionary<int, S3DExtFeature>();
            try
            {
                // Uses the Rhino version chosen in the parent window; Value throws when no version
                // is set, which lands in the catch below.
                S3DInstallHelper.RemoteFeatures = S3DInstallHelper.GetFeatures(url, ParentWindow.RhinoVersion.Value);
                if (S3DInstallHelper.RemoteFeatures.Length == 0)
                    throw new Exception("Some problems encountered reading remote features. Try later");

                string[] keyFeatureNames;
                string[] keyFeatureIds;
                // Abort, missing drivers and a key without features stop the page; any other
                // status continues.
                switch (InstHelper.CheckKeyIsIn(out keyFeatureNames, out keyFeatureIds))
                {
                    case InstHelper.HaspKeyStatusRequest.Abort:
                        throw new Exception("Action aborted");
                    case InstHelper.HaspKeyStatusRequest.DriversNotFound:
                        throw new Exception("Drivers not correctly installed.");
                    case InstHelper.HaspKeyStatusRequest.NoFeaturesFound:
                        throw new Exception("Sorry, no valid features found in your key.");
                }
                int[] activeFeatures = InstHelper.GetActiveFeatures(out keyFeatureNames, out keyFeatureIds);
                foreach (S3DExtFeature remoteFeature in S3DInstallHelper.RemoteFeatures)
                {
                    string localVersion = S3DInstallHelper.CurrentLocalVersion(remoteFeature);
                    // A feature is considered only when IsGreater holds for its remote version
                    // against the installed one.
                    if (S3DExtFeature.IsGreater(remoteFeature.Version, localVersion))
                    {
                        string featureError;
                        if (InstHelper.CheckIsValidFeature(remoteFeature.Id, out featureError))
                        {
                            // Add throws on a repeated Id in RemoteFeatures, which ends AddItems
                            // through the outer catch.
                            features.Add(remoteFeature.Id, remoteFeature);
                            localFeatures.Add(remoteFeature);
                        }
                    }
                }
                // This newer-and-valid set is what Worker_DoWork later checks to record versions.
                S3DInstallHelper.LocalFeatures = localFeatures.ToArray();
                toUpdate = new List<S3DExtFeature>();
                // Only active key features that also passed the checks above are listed and
                // queued; the others get just the informational line in lstItemsError.
                foreach (int num in activeFeatures)
                {
                    lstItemsError.Items.Add("Active feature found: #" + num.ToString());
                    currentFeature = num;
                    tempFile = Path.GetTempFileName();
                    try
                    {
                        if (features.ContainsKey(num))
                        {
                            S3DExtFeature feature = features[num];
                            lstFeatures.Items.Add(feature);
                            toUpdate.Add(feature);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
                // A feature must be both active on the key and newer and valid remotely; if none
                // is, the page reports it.
                if (lstFeatures.Items.Count == 0)
                    throw new Exception("Sorry, no valid features found in your key.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Adding features: {ex.Message}");
            }
        }

        /// <summary>
        /// Always cancels the wizard's own advance; the page moves on via ParentWindow.GoNext once
        /// the worker finishes, and Install and Previous stay disabled meanwhile.
        /// </summary>
        public void OnNextClick(ref bool CancelNext)
        {
            CancelNext = true;
            ParentWindow.btnInstall.IsEnabled = false;
            ParentWindow.btnPrevious.IsEnabled = false;
        }

        /// <summary>
        /// Raised after Worker_DoWork returns or throws; an exception from it arrives as e.Error,
        /// is shown, re-enables Previous and keeps the page, otherwise the wizard advances.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            timer.Dispose();
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
                ParentWindow.btnPrevious.IsEnabled = true;
                return;
            }
            ParentWindow.GoNext();
        }

        /// <summary>
        /// UserState is the Installing text passed with ReportProgress.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            PBar.Value = e.ProgressPercentage;
            lblStatus.Content = e.UserState.ToString();
        }

        /// <summary>
        /// Runs on the worker thread in three phases: download each feature in toUpdate one at a
        /// time, read the plugins from each error-free download, then install them and record
        /// versions; all UI access goes through Dispatcher.Invoke.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // One client serves every download, which works because each download finishes before
            // the next one starts.
            client = new TimeoutWebClient(TimeSpan.FromMinutes(1));
            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadFileCompleted += client_DownloadFileCompleted;

            tokens = new List<Token>();
            foreach (S3DExtFeature feature in toUpdate)
            {
                Token token = null;
                try
                {
                    tempFile = Path.GetTempFileName();
                    string remoteUri = $"{url}/{feature.FileName}";
                    token = new Token(feature, tempFile);

                    // With DownloadPath set, the package is kept under
                    // DownloadPath\Norviren.net\Installer, creating that folder; otherwise it goes
                    // to the temp folder under the file name without its extension.
                    if (!string.IsNullOrEmpty(S3DInstallHelper.DownloadPath))
                    {
                        var file = Path.Combine(
                            S3DInstallHelper.DownloadPath, "Norviren.net", "Installer", feature.FileName);
                        if (!Directory.Exists(Path.Combine(S3DInstallHelper.DownloadPath, "Norviren.net", "Installer")))
                        {
                            Directory.CreateDirectory(Path.Combine(S3DInstallHelper.DownloadPath, "Norviren.net", "Installer"));
                        }

                        token.ZipFile = file;
                    }
                    else
                    {
                        token.ZipFile = Path.Combine(Path.GetTempPath(),
                            Path.GetFileNameWithoutExtension(feature.FileName));
                    }

                    lock (tokens)
                    {
                        tokens.Add(token);
                    }

                    this.Dispatcher.Invoke(() =>
                    {
                        // Every feature in toUpdate came from features, so indexing by its Id
                        // finds it.
                        lblStatusFeatures.Content = ($"Downloading {features[feature.Id]?.ToString()}");
                    });

                    // Set before the download starts so the wait below cannot end before the
                    // completion handler clears it.
                    isBusy = true;
                    client.DownloadFileAsync(new Uri(remoteUri), tempFile, token);

                    // Blocks this worker thread until the client is idle and
                    // client_DownloadFileCompleted has run, which keeps tempFile and the token
                    // tied to a single download.
                    do
                    {
                    } while (client.IsBusy || Items.isBusy);
                }
                catch (Exception ex)
                {
                    // The token stays in tokens with Error set, which excludes it from
                    // installation and version recording; if the exception came before the token
                    // existed, nothing is kept for that feature.
                    if (token != null)
                        token.Error = ex;
                }
            }

            foreach (Token token in tokens)
            {
                try
                {
                    // Only downloads that left a temp file and recorded no error are copied and
                    // scanned.
                    if (File.Exists(token.TempFile) && token.Error == null)
                    {
                        // The package is copied to ZipFile, overwriting any earlier copy, while
                        // the plugins are read from the temp file itself.
                        File.Copy(token.TempFile, token.ZipFile, true);

                        var zipFile = token.TempFile;

                        var plugins = RhinoPathHelper.GetInstalledPlugins(zipFile, (int)ParentWindow.RhinoVersion);

                        foreach (var plugin in plugins)
                        {
                            // lstItemsFound is a UI control, so each plugin is added on the
                            // dispatcher thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                lstItemsFound.Items.Add(plugin);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            // Snapshot taken on the UI thread; plugins install in list order.
            var installs = this.Dispatcher.Invoke(() => lstItemsFound.Items.Cast<S3DPlugin>().ToList());
            int count = 0;
            foreach (S3DPlugin item in installs)
            {
                ++count;
                // Example: with 4 plugins the progress reported is 25, 50, 75 and 100.
                int percentProgress = 100 * count / installs.Count;
                (sender as BackgroundWorker).ReportProgress(percentProgress,
                    $"Installing {item.ListName}");
                if (item != null)
                    RhinoPathHelper.InstallPlugins(item, (int)ParentWindow.RhinoVersion);
            }
            // Versions are recorded only for features with an error-free token, so a failed
            // download keeps its previous version.
            foreach (S3DExtFeature feature in S3DInstallHelper.LocalFeatures)
            {
                if (tokens.FirstOrDefault(t => t.Feature.Id == feature.Id && t.Error == null) != null)
                    S3DInstallHelper.SetCurrentVersion(feature);
            }
        }

        /// <summary>
        /// An error is wrapped with the token's ZipFile path in its message, shown and kept on the
        /// token; isBusy is cleared in every case, releasing the wait in Worker_DoWork.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Token userToken = e.UserState as Token;
            if (e.Error != null)
            {
                userToken.Error = new Exception(e.Error.Message + ": " + userToken.ZipFile, e.Error);
                MessageBox.Show(userToken.Error.Message);
            }

            Items.isBusy = false;
        }

        /// <summary>
        /// Example: 512 of 2048 bytes gives 25.0, truncated to a whole percent; the bar is set
        /// through the dispatcher because this event can arrive on a non-UI thread.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double received = e.BytesReceived;
            double total = e.TotalBytesToReceive;
            double percentage = received / total * 100.0;
            this.Dispatcher.Invoke(() =>
            {
                this.PBarFeatures.Value = int.Parse(Math.Truncate(percentage).ToString());
            });
        }

        /// <summary>
        /// The eighth right-click (counter above 7) reveals lstItemsError; AddItems resets the
        /// count and hides the list again.
        /// </summary>
        private void PBar_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            counter++;
            if (counter > 7)
                lstItemsError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Per-feature download record linking the feature to its temp download file, the ZipFile
        /// it is copied to and any error raised while fetching it.
        /// </summary>
        private class Token
        {
            public Token(S3DExtFeature feature, string TempFile)
            {
                this.TempFile = TempFile;
                this.Feature = feature;
                this.Plugins = new List<S3DPlugin>();
            }

            public string TempFile { get; set; }

            public S3DExtFeature Feature { get; set; }

            public string ZipFile { get; set; }

            public Exception Error { get; set; }

            public List<S3DPlugin> Plugins { get; set; }
        }

        /// <summary>
        /// WebClient whose requests use Timeout as the request timeout and, for HTTP requests, also
        /// as the read/write timeout; one minute gives 60000 ms.
        /// </summary>
        public class TimeoutWebClient : WebClient
        {
            public TimeSpan Timeout { get; set; }

            public TimeoutWebClient(TimeSpan timeout)
            {
                this.Timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest webRequest = base.GetWebRequest(uri);
                if (webRequest == null)
                    return null;
                int millisecondsTimeout = (int)this.Timeout.TotalMilliseconds;
                webRequest.Timeout = millisecondsTimeout;
                if (!(webRequest is HttpWebRequest httpWebRequest))
                    return webRequest;
                httpWebRequest.ReadWriteTimeout = millisecondsTimeout;
                return webRequest;
            }
        }
    }
}
