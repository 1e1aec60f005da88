using System.Windows.Controls;

namespace Norviren.net.Installer.InstallerControls {
    /// <summary>
    /// Lógica de interacción para DownloadProgress.xaml
    /// </summary>
    public partial class DownloadProgress : UserControl {
        /// <summary>
        /// This only loads the layout from DownloadProgress.xaml; the control has no logic of its
        /// own here.
        /// </summary>
        public DownloadProgress() {
            InitializeComponent();
        }
    }
}
