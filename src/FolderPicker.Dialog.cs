/*
 * The shell's FileOpenDialog coclass: creating it gives the COM object that Pick casts to
 * IFileOpenDialog.
 */
using System.Runtime.InteropServices;

namespace JalvoBex.Revit;

internal static partial class FolderPicker
{
    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }
}
