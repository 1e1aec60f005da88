/*
 * Window that closes with a positive dialog result when its button is clicked.
 */
using System.Windows;

namespace Norviren.net.Installer.InstallerControls {
    /// <summary>
    /// Lógica de interacción para HaspKeySplash.xaml
    /// </summary>
    public partial class HaspKeySplash : Window {
        public HaspKeySplash() {
            InitializeComponent();
        }

        /// <summary>
        /// A true result tells the ShowDialog caller the prompt was acknowledged.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
            this.Close();
        }
    }
}
