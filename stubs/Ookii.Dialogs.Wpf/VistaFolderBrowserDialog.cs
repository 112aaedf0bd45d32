// Stand-in for Ookii.Dialogs.Wpf (not served by any registry): the folder picker over the WinForms FolderBrowserDialog.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public string SelectedPath { get; set; } = "";

        /// <summary>Shows the dialog; true when the user chose a folder (SelectedPath then holds it).</summary>
        public bool? ShowDialog()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = Description, SelectedPath = SelectedPath ?? "" })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
                SelectedPath = dlg.SelectedPath;
                return true;
            }
        }
    }
}
