// Stand-in for Ookii.Dialogs.Wpf, which the NuGet registry here does not serve: only the members
// MainViewModel.BrowseOutputDirectory uses, handing the work on to WPF's own OpenFolderDialog.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog(Window owner)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { FolderName = SelectedPath };
            if (UseDescriptionForTitle) dialog.Title = Description;
            bool? result = dialog.ShowDialog(owner);
            if (result == true) SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
