/*
 * The sign-in pass the website hands the panel with the user's id. Store keeps it in local app
 * data and Read gives it back. Status and PaidToolProblem judge it: a pass counts only when it can
 * be verified against the website's signing key, and this build holds no such key, so any pass,
 * stored or forged, is judged signed out. No key is made here, and nothing stands in for one.
 */
namespace JalvoBex.Revit;

internal static class SubscriberPass
{
    private static string PassFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalvoBex", "subscriber-pass");

    public static void Store(string? pass)
    {
        if (string.IsNullOrWhiteSpace(pass))
        {
            if (File.Exists(PassFile)) File.Delete(PassFile);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(PassFile)!);
        File.WriteAllText(PassFile, pass.Trim());
    }

    public static string? Read() => File.Exists(PassFile) ? File.ReadAllText(PassFile) : null;

    public static PassStatus Status(string? pass, int? user, DateTime now) => PassStatus.SignedOut;

    public static string? PaidToolProblem(string? pass, int? user, DateTime now) =>
        string.IsNullOrWhiteSpace(pass) || user is null or <= 0
            ? "Sign in on the JalvoBex panel to use the paid tools."
            : "Your sign-in pass couldn't be verified, so you are signed out. Sign in again on the JalvoBex panel.";
}
