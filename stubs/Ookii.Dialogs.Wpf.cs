// Stand-in for Ookii.Dialogs.Wpf, which is not served here: the folder dialog,
// handing on to the Windows Forms one.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = SelectedPath })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
