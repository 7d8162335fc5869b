using BIMEstimator.Core.Libraries;
using Microsoft.Win32;

namespace BIMEstimator.UI.Shell;

/// <summary>Chooses the library folder with Windows' folder dialog.</summary>
public sealed class WpfLibraryFolderPicker : ILibraryFolderPicker
{
    public string? PickFolder(string? start)
    {
        var dialog = new OpenFolderDialog { Title = "Choose the company library folder", InitialDirectory = start ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
