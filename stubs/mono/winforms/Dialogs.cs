// STAND-IN for FolderBrowserDialog.UseDescriptionForTitle, which Mono's Windows Forms lacks: taken and
// left alone (Mono's folder dialog shows the description inside it). Compiled into the net48 Windows
// Forms programs only.
namespace Polyfills
{
    static class WinFormsStandIns
    {
        extension(System.Windows.Forms.FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}
