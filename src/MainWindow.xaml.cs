/*
 * Main installer window that shows one page at a time in MainPanel and moves along a chain of
 * pages linked through NextControl and PreviousControl. The constructor builds the chain; Next and
 * Previous let the current page react and then swap the neighbour into the panel; closing asks for
 * confirmation except on the last page. The version chosen on the Welcome page is kept in
 * RhinoVersion and used to place the Hasp DLLs before leaving the Items page.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Norviren.net.Installer.Helpers;
using Norviren.net.Installer.InstallerControls;

namespace Norviren.net.Installer {
    /// <summary>
    /// Norviren install main window
    /// </summary>
    public partial class MainWindow : Window {
        InstallerControls.IS3DInstallationForm _Current;
        public event System.EventHandler OnBeforeNext;
        public int? RhinoVersion { get; private set; }
        /// <summary>
        /// -1 means no version was given, so RhinoVersion stays null and the Welcome page receives
        /// null.
        /// </summary>
        public MainWindow(int rhinoStart = -1) {
            InitializeComponent();
            if (rhinoStart != -1) {
                RhinoVersion=rhinoStart;
            }
            var welcome = new InstallerControls.Welcome(null,this,RhinoVersion);
            var accept = new InstallerControls.AcceptLicence(this);
            accept.PreviousControl = welcome;
            welcome.NextControl = accept;


            var hasp = new InstallerControls.HaspInstall(this);
            var items = new InstallerControls.Items(this);
            // The HaspInstall page is linked in only when the Sentinel environment is missing;
            // otherwise AcceptLicence leads straight to Items.
            if (!S3DInstallHelper.SentinelEnvironment)
            {

                hasp.PreviousControl = accept;
                accept.NextControl = hasp;
                items.PreviousControl = hasp;
                hasp.NextControl = items;

            }
            else
            {
                accept.NextControl = items;
                items.PreviousControl = accept;

            }

            var end = new EndForm(this);


            items.NextControl = end;
            _Current = welcome;
            _Current.OnShow();
            MainPanel.Children.Add(welcome);

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Title = string.Format("{0} Release {1}", Title, version);
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e) {
            if (!_Current.IsLastPage) {
                this.Next();
            } else {
                // On the last page the button closes the window, and OnClosing then skips the
                // cancel prompt because IsLastPage is true.
                this._Current.OnHide(false);
                this.Close();
            }
        }
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            this.Hide();
            // Raised whichever way the window was closed, after it has been hidden.
            S3DInstallHelper.InstallationExitInvoke();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {

            if (!this._Current.IsLastPage) {
                if (MessageBox.Show("Do you really wish to cancel current installation?", "Norviren.net", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
                    e.Cancel = true;
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }



        private void btnPrevious_Click(object sender, RoutedEventArgs e) {
            this.Previous();
        }
        public void Previous() {
            if (this._Current.PreviousControl != null) {
                this._Current.OnPreviousClick();
                this._Current.OnHide(true);
                this._Current = this._Current.PreviousControl;
                Control ctr = this._Current as Control;
                ctr.Height = 450;
                MainPanel.Children.Clear();
                MainPanel.Children.Add(ctr);
                this.EnableAllControls();
                this._Current.OnShow();
            }
        }

        /// <summary>
        /// Resets all three buttons to visible and enabled before the new page's OnShow runs, so
        /// each page starts from that state.
        /// </summary>
        private void EnableAllControls()
        {
            btnCancel.Visibility = System.Windows.Visibility.Visible;
            btnInstall.Visibility = System.Windows.Visibility.Visible;
            btnPrevious.Visibility = System.Windows.Visibility.Visible;
            btnCancel.IsEnabled = true;
            btnInstall.IsEnabled = true;
            btnPrevious.IsEnabled = true;
        }

        public void Next() {
            // The version is read from Welcome on every Next from that page, even if the move is
            // then cancelled.
            if (_Current != null && _Current is Welcome) {
                RhinoVersion=((Welcome)_Current).CurrentRhinoVersion;
            }
            if (this._Current.NextControl != null) {

                this._Current.OnHide(false);
                bool cancel = false;
                // Leaving Items with a known version copies the Hasp DLLs into the folder of the
                // host executable, before OnNextClick runs, so the copy happens even if the page
                // then cancels.
                if (_Current is Items)
                {
                    if (RhinoVersion!=null)
                    {
                        Helpers.InstallerHelper.CopyHaspDllsTo(System.IO.Path.GetDirectoryName( S3DInstallHelper.GetRhinoPath(RhinoVersion.Value)));
                    }
                }
                // A page sets cancel to stay where it is; OnHide(false) has already run either
                // way.
                this._Current.OnNextClick(ref cancel);
                if (!cancel)
                    this.GoNext();
            }
        }
        public void GoNext() {
            if (OnBeforeNext != null) {
                // For each handler whose target is the current page the whole event is raised, so
                // every subscriber runs, once per matching handler; with no match nothing runs.
                foreach (System.Delegate item in OnBeforeNext.GetInvocationList()) {
                    if (item.Target == this._Current) {
                        OnBeforeNext(this, new EventArgs());
                    }
                }
            }
            this._Current = this._Current.NextControl;
            Control ctr = this._Current as Control;
            ctr.Height = 450;
            MainPanel.Children.Clear();
            MainPanel.Children.Add(ctr);
            this.EnableAllControls();
            this._Current.OnShow();
        }
    }
}
