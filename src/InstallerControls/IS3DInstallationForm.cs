/*
 * Declares what a wizard page supplies: its neighbour pages, whether it ends the wizard, and hooks
 * for showing, hiding and the Next and Previous buttons.
 */
namespace Norviren.net.Installer.InstallerControls
{
    /// <summary>
    /// A wizard page driven by MainWindow
    /// </summary>
    public interface IS3DInstallationForm
    {
        bool IsLastPage { get; }
        IS3DInstallationForm NextControl { get; }
        IS3DInstallationForm PreviousControl { get; }
        void OnShow();
        void OnHide(bool Previous);
        void OnNextClick(ref bool CancelNext);
        void OnPreviousClick();
    }
}
