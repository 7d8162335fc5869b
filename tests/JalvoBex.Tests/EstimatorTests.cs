/*
 * Tests opening and migrating the estimator's database, extracting the native SQLite library to a
 * file that is then reused, and the access check for this PC when it has no stored pass or a pass
 * the check rejects.
 */
using BIMEstimator.Core.Logging;
using BIMEstimator.Data;
using BIMEstimator.Revit;

namespace JalvoBex.Tests;

/// <summary>
/// Tests in one xUnit collection don't run in parallel with each other, which matters because a
/// test here changes a process-wide environment variable.
/// </summary>
[Collection("Revit host")]
public class EstimatorTests
{
    /// <summary>
    /// Each call gives a new GUID-named folder, so every test opens a database that doesn't exist
    /// yet; the folder itself isn't created here.
    /// </summary>
    static string TempDb() => Path.Combine(Path.GetTempPath(), "estimator-" + Guid.NewGuid().ToString("N"), "estimator.db");

    /// <summary>
    /// Logs go to a logs folder beside the database file.
    /// </summary>
    static FileEstimatorLog Log(string db) => new(Path.Combine(Path.GetDirectoryName(db)!, "logs"));

    [Fact]
    public void Open_creates_and_migrates_the_database_and_a_second_open_finds_it_migrated()
    {
        var path = TempDb();
        var first = EstimatorDatabase.Open(path, Log(path));

        var second = EstimatorDatabase.Open(path, Log(path));

        // A new database migrates from version 0. Reopening starts from the version the first open
        // reached, so it is already current.
        Assert.Equal(0, first.Migration.FromVersion);
        Assert.True(first.Migration.ToVersion > 0);
        Assert.Equal(first.Migration.ToVersion, second.Migration.FromVersion);
    }

    [Fact]
    public void Ensure_extracts_the_library_once_and_reuses_it()
    {
        var path = NativeSqliteFile.Ensure();
        // Deleting the extracted file makes the next Ensure write it again at the same path.
        File.Delete(path);

        Assert.Equal(path, NativeSqliteFile.Ensure());
        var length = new FileInfo(path).Length;
        var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A set write time marks the file: if the next Ensure rewrote it, the write time would
        // change.
        File.SetLastWriteTimeUtc(path, written);

        Assert.Equal(path, NativeSqliteFile.Ensure());
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        Assert.Equal(length, new FileInfo(path).Length);
        // 'M' is the first byte of the MZ header that a Windows DLL starts with.
        Assert.Equal((byte)'M', File.ReadAllBytes(path)[0]);
    }

    [Fact]
    public void ForThisPc_is_signed_out_with_no_stored_pass_and_with_a_forged_one()
    {
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A new empty directory as XDG_DATA_HOME gives the check a store with no pass in it; the
        // finally block puts the old value back.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            Assert.Equal(BIMEstimator.Core.Abstractions.AccessLevel.SignedOut, EstimatorAccess.ForThisPc().Check().Level);
            // The check must refuse this pass: the level stays SignedOut and a problem text is
            // given.
            JalvoBex.Revit.SubscriberPass.Store("eyJ1c2VyIjo3LCJwbGFuIjoidGVhbSJ9.forged");
            var forged = EstimatorAccess.ForThisPc().Check();
            Assert.Equal(BIMEstimator.Core.Abstractions.AccessLevel.SignedOut, forged.Level);
            Assert.NotEmpty(forged.Problem);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }
}
