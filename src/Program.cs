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
            S3DInstallHelper.StartInstaller(Assembly.GetExecutingAssembly(), -1, false, true);
        }
    }
}
