/*
 * Modal notice whose only button closes it; HaspInstall shows it when its page appears.
 */
using System.Windows;
using System.Windows.Controls;

namespace Norviren.net.Installer.InstallerControls
{
	public partial class RemoveKey : Window
	{
		public RemoveKey()
		{
			this.InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
            this.Close();
		}
	}
}
