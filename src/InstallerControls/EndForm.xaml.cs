/*
 * Final installer page. When shown, it hides Cancel and Previous, relabels Install as Close, hides
 * the warning, and subscribes to the helper's close event, which closes the window and ends the
 * application. Hiding the page calls the helper's end-status method.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Norviren.net.Installer.InstallerControls
{
	public partial class EndForm : UserControl, IS3DInstallationForm
	{
		public EndForm(MainWindow mainWindow)
		{
			this.ParentWindow = mainWindow;
			InitializeComponent();
		}


		public bool IsLastPage
		{
			get
			{
				return true;
			}
		}

		public MainWindow ParentWindow { get; set; }

		/// <summary>
		/// Null previous and next controls end the page chain, matching IsLastPage returning true.
		/// </summary>
		public IS3DInstallationForm PreviousControl
		{
			get
			{
				return null;
			}
		}

		public IS3DInstallationForm NextControl
		{
			get
			{
				return null;
			}
		}

		public void OnHide(bool Previous)
		{
            S3DInstallHelper.InstallationEndStatusInvoke();
        }

		public void OnShow()
		{
            ParentWindow.btnCancel.Visibility = Visibility.Hidden;
            ParentWindow.btnPrevious.Visibility = Visibility.Hidden;
			ParentWindow.btnInstall.Content = "Close";
            S3DInstallHelper.CloseInstallWindow += S3DInstallHelper_CloseInstallWindow;
            imgWarning.Visibility = Visibility.Hidden;
            lblWarning.Visibility = Visibility.Hidden;
        }

        private void S3DInstallHelper_CloseInstallWindow(object sender, EventArgs e)
        {
            // If ParentWindow is null, the null-conditional skips Close, but Shutdown still ends
            // the application.
            ParentWindow?.Close();
            Application.Current.Shutdown();
        }

        void IS3DInstallationForm.OnNextClick(ref bool CancelNext)
		{
		}

		void IS3DInstallationForm.OnPreviousClick()
		{
		}
	}
}
