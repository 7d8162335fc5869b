/*
 * Shows the Windows shell's folder-choosing dialog through COM and returns the chosen path. Pick
 * sets the dialog to pick folders that exist on the file system, opens it at the start folder when
 * that exists, and shows it over the owner window. A cancel or any COMException gives null, and
 * the dialog object is released on every path.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace JalvoBex.Revit;

/// <summary>
/// A folder picker that looks like every other in Windows instead of the old
/// tiny tree box. Returns nothing when the dialog fails.
/// </summary>
internal static partial class FolderPicker
{
    /// <summary>
    /// Members are declared in the interface's own order because IUnknown interop calls by slot
    /// position; removing or reordering any member, even one Pick never calls, shifts every later
    /// call, and the same holds for IFileOpenDialog.
    /// </summary>
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler();
        void GetParent();
        void GetDisplayName(uint type, out IntPtr name);
        void GetAttributes();
        void Compare();
    }

    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig hands back Show's HRESULT instead of throwing, so a cancel arrives as a
        /// nonzero code and Pick returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Show(IntPtr parent);

        void SetFileTypes();
        void SetFileTypeIndex();
        void GetFileTypeIndex();
        void Advise();
        void Unadvise();
        void SetOptions(uint options);
        void GetOptions();
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder();
        void GetCurrentSelection();
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel();
        void SetFileNameLabel();
        void GetResult(out IShellItem item);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    private const uint FOS_PICKFOLDERS = 0x00000020;
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;
    private const uint FOS_PATHMUSTEXIST = 0x00000800;
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    /// <summary>The folder the person chose, or null when they cancelled.</summary>
    public static string? Pick(Window? owner, string title, string start)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
            dialog.SetTitle(title);

            // The start folder is applied only when it exists and the shell parses it into an item
            // with a zero HRESULT; otherwise no folder is set.
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start)
                && SHCreateItemFromParsingName(
                    start, IntPtr.Zero, typeof(IShellItem).GUID, out var folder) == 0)
            {
                dialog.SetFolder(folder);
            }

            // With no owner the dialog gets a zero handle and so has no parent window.
            var handle = owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
            if (dialog.Show(handle) != 0)
                return null;

            dialog.GetResult(out var result);
            // The shell allocates the returned string, so it is copied into a managed string and
            // then freed with FreeCoTaskMem even if copying throws.
            result.GetDisplayName(SIGDN_FILESYSPATH, out var pathPointer);
            try
            {
                return Marshal.PtrToStringUni(pathPointer);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pathPointer);
            }
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }
}
