// Stand-in for the folder picker of Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack),
// which no package source reachable here serves. It holds only the members that PathFinder calls
// and hands on to the framework's System.Windows.Forms.FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog _dialog = new FolderBrowserDialog();

        /// <summary>
        /// Kept for the caller; FolderBrowserDialog always picks folders.
        /// </summary>
        public bool IsFolderPicker { get; set; }

        public string FileName => _dialog.SelectedPath;

        public CommonFileDialogResult ShowDialog()
        {
            return _dialog.ShowDialog() == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }
    }
}
