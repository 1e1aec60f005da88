/*
 * Installer page for an optional HASP driver install. When shown, it opens a RemoveKey dialog
 * modally. Before the parent window moves to the next page, it runs the driver installer with
 * elevation if the checkbox is ticked, hiding the main window until that process exits. It then
 * opens an InsertKey dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;

namespace Norviren.net.Installer.InstallerControls
{
	public partial class HaspInstall : UserControl, IS3DInstallationForm
	{
		public MainWindow ParentWindow { get; private set; }
		public bool IsLastPage
		{
			get
			{
				return false;
			}
		}
		public HaspInstall(MainWindow parent)
		{
			this.ParentWindow = parent;
			// The driver work hangs off the parent window's OnBeforeNext event; this page's own
			// OnNextClick does nothing.
			this.ParentWindow.OnBeforeNext += ParentWindow_OnBeforeNext;
			this.InitializeComponent();
		}

		private void ParentWindow_OnBeforeNext(object sender, EventArgs e)
		{
			if(chkHasp.IsChecked.HasValue && chkHasp.IsChecked.Value)
            {
				try
				{
					// The inner Combine gives ProgramFiles\Norviren.net\Products, and the outer
					// one appends the executable; "runas" asks for elevation.
					var processStartInfo = new ProcessStartInfo(Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Norviren.net", "Products"), "haspdinst.exe"))
					{
						Verb = "runas",
						CreateNoWindow = true,
						Arguments = "/i"
					};
					var process = Process.Start(processStartInfo);
					ParentWindow.Hide();
					// This blocks the UI thread until the installer exits. The finally block then
					// restores and activates the window whether the install worked or threw, for
					// example when the elevation prompt is declined.
					process.WaitForExit();
				}
				catch(Exception ex)
                {
					System.Windows.MessageBox.Show(string.Format("Installing HASP driver error: {0}", ex.Message));
				}
                finally
				{
					this.ParentWindow.Show();
					this.ParentWindow.WindowState = System.Windows.WindowState.Normal;
					this.ParentWindow.Visibility = System.Windows.Visibility.Visible;
					this.ParentWindow.Activate();
				}
				
			}
			// This runs whether or not the driver box was checked, so the key dialog always
			// follows.
			var form = new InsertKey();
			form.ShowDialog();
		}

		public IS3DInstallationForm NextControl { get; set; }

		public IS3DInstallationForm PreviousControl { get; set; }

		public void OnShow()
		{
		    var formKey = new RemoveKey();
		    formKey.ShowDialog();
		}

		public void OnHide(bool Previous)
		{
		}

		void IS3DInstallationForm.OnNextClick(ref bool CancelNext)
		{
		}

		void IS3DInstallationForm.OnPreviousClick()
		{
		}

        private void chkHaspDlls_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void chkHaspDlls_Checked(object sender, System.Windows.RoutedEventArgs e)
        {

        }
    } 
}
