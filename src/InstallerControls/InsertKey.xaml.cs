/*
 * Modal prompt that, after Continue, polls on a timer thread every five seconds until both the
 * Sentinel environment and the key check succeed, then closes itself with a true result. Closing
 * by any other path asks for confirmation; the timer is paused while that question is open and
 * resumed if the user stays. Cancel tells the caller whether the cancel button was chosen.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Resources;
using System.Threading;

namespace Norviren.net.Installer.InstallerControls {
    /// <summary>
    /// Interaction logic for InsertKey.xaml
    /// </summary>
    public partial class InsertKey : Window {
        Timer timer;
        bool askForExit;
        public InsertKey() {
            InitializeComponent();
            this.pbar.Visibility = System.Windows.Visibility.Collapsed;
            this.askForExit = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the dialog result is set through the Dispatcher;
        /// askForExit is cleared first so the close that follows skips the exit prompt.
        /// </summary>
        private void CallBack(object state) {
            if (S3DInstallHelper.SentinelEnvironment && S3DInstallHelper.CheckKey()) {
                Cancel = false;
                this.askForExit = false;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                this.Dispatcher.Invoke(new Action(() => {
                    this.DialogResult = true;
                }));
            }
        }

        public bool Cancel {
            get;
            private set;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            this.btnContinue.IsEnabled = false;
            this.pbar.Visibility = System.Windows.Visibility.Visible;
            // Due time 0 runs the first check at once, then every 5000 ms.
            timer = new Timer(new TimerCallback(CallBack), null, 0, 5000);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            Cancel = true;
            this.DialogResult = false;
        }

        protected override void OnClosing(CancelEventArgs e) {
            if (this.timer != null) {
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            if (this.askForExit) {
                if (MessageBox.Show("Do you wish to exit?", "Norviren.net", MessageBoxButton.YesNo) == MessageBoxResult.No) {
                    if (this.timer != null) {
                        this.timer.Change(0, 5000);
                    }
                    e.Cancel = true;
                }
            }
        }
    }
}
