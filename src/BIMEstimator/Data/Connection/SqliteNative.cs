using System.Runtime.InteropServices;

namespace BIMEstimator.Data.Connection;

/// <summary>Points SQLite's provider at the native library extracted from the plugin.</summary>
public static class SqliteNative
{
    private static string? _library;

    /// <summary>
    /// The provider's e_sqlite3 imports load from this file. Only the first call takes effect,
    /// because a loaded library stays loaded for the process.
    /// </summary>
    public static void UseLibrary(string path)
    {
        if (_library is not null) return;
        _library = path;
        NativeLibrary.SetDllImportResolver(typeof(SQLitePCL.SQLite3Provider_e_sqlite3).Assembly,
            (name, assembly, search) => name == "e_sqlite3" ? NativeLibrary.Load(_library) : IntPtr.Zero);
    }
}
