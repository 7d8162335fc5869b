using BIMEstimator.Core.Libraries;

namespace BIMEstimator.UI.Shell;

/// <summary>Chooses the library folder with Windows' folder dialog.</summary>
public sealed class WpfLibraryFolderPicker : ILibraryFolderPicker
{
}
