/*
 * First wizard page, which fixes the Rhino version the installer works with. When the constructor
 * gets a version, the selector is hidden and that version is used; otherwise the combo box lists
 * the versions returned by RhinoPathHelper and CurrentRhinoVersion reads the selection, falling
 * back to 6 when none is chosen. Showing the page hides the parent's Previous button, and the page
 * has no previous control.
 */
using System.Windows;
using System.Windows.Controls;
using Norviren.net.Installer.Helpers;

namespace Norviren.net.Installer.InstallerControls
{
    /// <summary>
    /// Interaction logic for Welcome.xaml
    /// </summary>
    public partial class Welcome : UserControl, IS3DInstallationForm
    {
        private int? _RhinoStart;

        public bool IsLastPage => false;

        public int CurrentRhinoVersion
        {
            get
            {
                if (this._RhinoStart.HasValue)
                    return this._RhinoStart.Value;
                // SelectedItem unboxes to int because the combo box is filled with version
                // numbers.
                return this.rhinoVersion.SelectedIndex == -1 ? 6 : (int) this.rhinoVersion.SelectedItem;
            }
        }

        public Welcome(IS3DInstallationForm Next, MainWindow parent, int? rhinoStart)
        {
            this.ParentWindow = parent;
            this.InitializeComponent();
            this.NextControl = Next;
            int[] rhinoVersions = RhinoPathHelper.GetRhinoVersions();
            if (!rhinoStart.HasValue)
            {
                foreach (int num in rhinoVersions)
                    this.rhinoVersion.Items.Add(num);
                // Starts with no selection, so the fallback of 6 applies until the user picks a
                // version.
                this.rhinoVersion.SelectedIndex = -1;
            }
            else
            {
                this.lblVersion.Visibility = Visibility.Hidden;
                this.rhinoVersion.Visibility = Visibility.Hidden;
                this._RhinoStart = rhinoStart;
            }
        }

        public IS3DInstallationForm NextControl { get; set;  }

        IS3DInstallationForm IS3DInstallationForm.PreviousControl => null;

        public MainWindow ParentWindow { get; private set; }

        public void OnShow()
        {
            this.ParentWindow.btnPrevious.Visibility = Visibility.Hidden;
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
    }
}
