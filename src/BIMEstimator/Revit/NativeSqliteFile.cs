/*
 * Extracts the gzipped SQLite native library embedded in this assembly to a per-user folder and
 * returns the extracted file's full path. The resource is decompressed fully into memory, because
 * the same bytes are then hashed to name the folder, compared by length with any existing copy,
 * and written out. A new copy is written to a uniquely named temporary file and renamed into place
 * only while the target is missing or of another size.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace BIMEstimator.Revit;

/// <summary>
/// Makes the gzipped SQLite library available at a real path Windows can
/// load. The folder is keyed by the library's own hash, so a newer build
/// doesn't overwrite one a running copy has loaded.
/// </summary>
internal static class NativeSqliteFile
{
    // The library's manifest resource name.
    private const string Resource = "JalvoBex.Revit.native/e_sqlite3.dll.gz";
    // Its own file name, not e_sqlite3.dll.
    private const string FileName = "gardanor_sqlite3.dll";

    // Decompresses the shipped library and returns its full path, extracting
    // it on first use. Extraction is safe across processes through a rename,
    // and an existing copy is only reused when its size matches.
    public static string Ensure()
    {
        byte[] bytes;
        using (Stream? stream = typeof(NativeSqliteFile).Assembly
                   .GetManifestResourceStream(Resource))
        {
            if (stream is null)
                throw new FileNotFoundException(
                    "The plugin was built without its SQLite library.",
                    Resource);
            using GZipStream gzip = new(stream, CompressionMode.Decompress);
            using MemoryStream output = new();
            gzip.CopyTo(output);
            bytes = output.ToArray();
        }

        string tag;
        using (SHA256 sha = SHA256.Create())
        {
            // Only the first 8 hash bytes are used. BitConverter gives a form like "3F-A0-...",
            // and dropping the dashes and lowercasing leaves 16 hex digits such as "3fa0...".
            tag = BitConverter.ToString(sha.ComputeHash(bytes), 0, 8)
                .Replace("-", "").ToLowerInvariant();
        }

        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalvoBex", "native", tag);
        string path = Path.Combine(folder, FileName);

        if (File.Exists(path) && new FileInfo(path).Length == bytes.Length)
            return path;

        Directory.CreateDirectory(folder);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes);
        try
        {
            // A file of the wrong size, truncated or damaged, is replaced.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                File.Move(temp, path, true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another copy extracted it between the check and the move.
        }
        finally
        {
            // Runs whether or not the rename happened, so a temp file left behind when another
            // copy won is removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return path;
    }
}
