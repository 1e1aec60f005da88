/*
 * Installer page that shows a licence loaded from an embedded RTF resource and lets the parent
 * window's Install button be clicked only while the accept radio button is checked. The same check
 * runs when the page is shown and on each click of the radio button, so coming back to this page
 * restores the button's state.
 */
using System.Windows;
using System.Windows.Controls;
using Norviren.net.Installer.Helpers;
namespace Norviren.net.Installer.InstallerControls
{
	public partial class AcceptLicence : UserControl, IS3DInstallationForm
	{
		
		public MainWindow ParentWindow { get; private set; }
		
		public bool IsLastPage
		{
			get
			{
				return false;
			}
		}
		
		public AcceptLicence(MainWindow mainWindow)
		{
			this.ParentWindow = mainWindow;
			InitializeComponent();
			// If the lookup returns null, the licence box stays empty; otherwise the bytes are
			// wrapped in a stream that is disposed once Load has inserted the RTF.
			var res = RhinoPathHelper.GetResource(@"Norviren.net.Installer.eula.rtf", null);
			if (res != null)
			{
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream(res))
				{
					this.LicenceText.Selection.Load(ms, DataFormats.Rtf);
				}
			}
		}


		public IS3DInstallationForm NextControl { get; set; }

		public IS3DInstallationForm PreviousControl { get; set; }

		public void OnShow()
		{
            // IsChecked is nullable, so a null state counts as not accepted and leaves Install
            // disabled.
            if (RdoAccept.IsChecked.HasValue && RdoAccept.IsChecked.Value)
            { 
                 ParentWindow.btnInstall.IsEnabled = true;
            }
            else
            { 
                ParentWindow.btnInstall.IsEnabled = false;   
            }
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

        private void RdoAccept_Click(object sender, RoutedEventArgs e)
        {
            if (RdoAccept.IsChecked.HasValue && RdoAccept.IsChecked.Value)
            {
                ParentWindow.btnInstall.IsEnabled = true;
            }
            else
            {
                ParentWindow.btnInstall.IsEnabled = false;
            }
        }
    }
}
