/*
 * Dialog that checks a demo code. It fetches the current time from a web endpoint, decodes the
 * typed code, and accepts it only if decoding succeeds and the decoded date is not before the
 * server time. On success, EnabledFeatures and DemoCode hold the decoded ids and the code, and the
 * window closes; Cancel clears both before closing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Net.Http;

namespace Norviren.net.Installer.InstallerControls
{
    /// <summary>
    /// Logica di interazione per InsertPassword.xaml
    /// </summary>
    public partial class InsertPassword : Window
    {
        /// <summary>
        /// It starts as an empty array, not null, so callers reading it after a cancel or a failed
        /// check get no features.
        /// </summary>
        public int[] EnabledFeatures { get; private set; } = new int[0];
        public InsertPassword()
        {
            InitializeComponent();
        }

        private async void Btn_apply_Click(object sender, RoutedEventArgs e)
        {
            // On any failure the window stays open so the user can try again.
            if (await CheckCode())
                Close();
        }
        private void Btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            EnabledFeatures = new int[0];
            DemoCode = null;
            Close();
        }
        public string DemoCode { get; private set; }
        private async Task<bool> CheckCode()
        {
            #region effective
            try
            {
                string datetimesvr = "http://www.vendor.example/svr_time.php";
                var httpclient = new HttpClient();
                string svrtime = await httpclient.GetStringAsync(datetimesvr);
                DateTime dtsvr;
                // The time is parsed with en-US rules and treated as local time when the reply
                // carries no zone.
                if (!DateTime.TryParse(svrtime, new CultureInfo("EN-us"), DateTimeStyles.AssumeLocal, out dtsvr))
                {
                    MessageBox.Show("DateTime conversion error", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                // Example: a code whose decoded date is one day after the server time passes,
                // while any earlier decoded date is rejected.
                if(Demo_PSW.DemoGenerator.Decrypt(txtCode.Text, out int[] ids, out DateTime dt) && dt >= dtsvr)
                {
                    EnabledFeatures = ids;
                    DemoCode = txtCode.Text;
                    return true;
                }
                else
                    MessageBox.Show("This code is not valid. Please, insert a valid code to continue.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch
            {
                // Any exception in the try block, not only a network one, ends up here and shows
                // this same message.
                MessageBox.Show("Server unreachable, please connect to internet.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return false;
            #endregion
        }
    }
}
