/*
 * Shows a folder picker and returns the chosen folder path. It returns null when the user cancels,
 * and the dialog is disposed in both cases.
 */
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.TogglePortableMode
{
    internal class PathFinder
    {
        public static string GetWpfDirectory()
        {
            using (var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true
            })
            {
                var result = dialog.ShowDialog();

                if (result == CommonFileDialogResult.Ok)
                {
                    return dialog.FileName;
                }

                return null;
            }
        }
    }
}
