/*
 * Creates the WPF Application object first, so Application.Current exists. It then starts the
 * installer from this assembly and shows any exception in an error box.
 */
using System;
using System.Reflection;
using System.Windows;

namespace Norviren.net.Installer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new Application();
            try
            {
                S3DInstallHelper.StartInstaller(Assembly.GetExecutingAssembly(), -1, false, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Norviren.net", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
