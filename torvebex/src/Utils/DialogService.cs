/*
 * Shows a save-file dialog and returns the chosen path, or null when it is cancelled or closed.
 * The interface's default body also presets a file name. The class's two-argument method is a
 * separate overload, so calls made through IDialogService run the interface body.
 */
using Microsoft.Win32;
using System.Windows.Controls;

namespace torvebex.Utils
{
        public interface IDialogService
        {
            string ShowSaveFileDialog(string defaultExtension, string filter, string defaultFilename)
            {
                var dialog = new SaveFileDialog
                {
                    DefaultExt = defaultExtension,
                    Filter = filter,
                    FileName = defaultFilename
                };

                // Only an explicit true counts as confirmation; false and null both yield null.
                bool? result = dialog.ShowDialog();
                return result == true ? dialog.FileName : null;
            }
        }

        public class DialogService : IDialogService
        {
            public string ShowSaveFileDialog(string defaultExt, string filter)
            {
                 
                    var dialog = new SaveFileDialog
                    {
                       DefaultExt = defaultExt,
                       Filter = filter
                    };

                    bool? result = dialog.ShowDialog();
                    return result == true ? dialog.FileName : null;
            }
        }
}
