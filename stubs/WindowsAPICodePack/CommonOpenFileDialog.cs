// Stand-in for the Microsoft.WindowsAPICodePack.Dialogs package, which no package registry here
// serves. It holds only the members the program calls and hands the work to the framework's
// System.Windows.Forms.FolderBrowserDialog, which picks one folder at a time.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        /// <summary>
        /// Kept for the callers; the folder browser always picks folders.
        /// </summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// Kept for the callers; the folder browser picks one folder per dialog.
        /// </summary>
        public bool Multiselect { get; set; }

        public string[] FileNames { get; private set; } = new string[0];

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }
                FileNames = new[] { dialog.SelectedPath };
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
