/*
 * The families kept on this PC, per account, so they can be placed again while the website is
 * unreachable. PageFolder holds the saved-families page (index.html, shipped inside the assembly),
 * the signed-in account's id in "user", and one folder per account and family with the family
 * file, its type catalog, family.json, thumbnail.png and the preview model.
 */
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace JalvoBex.Revit;

internal sealed class SavedLibrary
{
    private const string LockedText = "Your account can no longer use this family. Open it on the website to see why.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public SavedLibrary() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalvoBex", "Saved"))
    {
    }

    internal SavedLibrary(string pageFolder)
    {
        PageFolder = pageFolder;
    }

    public string PageFolder { get; }

    private string UserFile => Path.Combine(PageFolder, "user");

    /// <summary>The account signed in on this PC; null when nobody is.</summary>
    public int? CurrentUser
    {
        get => File.Exists(UserFile) && int.TryParse(File.ReadAllText(UserFile), out int user) ? user : null;
        set
        {
            if (value == null)
            {
                if (File.Exists(UserFile)) File.Delete(UserFile);
                return;
            }
            Directory.CreateDirectory(PageFolder);
            File.WriteAllText(UserFile, value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Writes the saved-families page into PageFolder.</summary>
    public void PreparePage()
    {
        Directory.CreateDirectory(PageFolder);
        using Stream page = typeof(SavedLibrary).Assembly.GetManifestResourceStream("JalvoBex.Revit.saved.index.html")!;
        using FileStream file = File.Create(Path.Combine(PageFolder, "index.html"));
        page.CopyTo(file);
    }

    private string Folder(int user, int familyId) =>
        Path.Combine(PageFolder, user.ToString(System.Globalization.CultureInfo.InvariantCulture),
            familyId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Keeps a downloaded family file, with its type catalog beside it, under the account, and
    /// fetches its preview model in the background. Gives the kept file's path.
    /// </summary>
    public string Save(int user, SavedFamily family, string file)
    {
        string folder = Folder(user, family.FamilyId);
        Directory.CreateDirectory(folder);
        family.FileName = Path.GetFileName(file);
        string kept = Path.Combine(folder, family.FileName);
        File.Copy(file, kept, true);
        string catalog = Path.ChangeExtension(file, ".txt");
        if (File.Exists(catalog)) File.Copy(catalog, Path.ChangeExtension(kept, ".txt"), true);
        Write(user, family);
        if (family.PreviewSource != null) FetchInBackground(family.PreviewSource, Path.Combine(folder, "preview"));
        return kept;
    }

    /// <summary>The kept family file of a saved family.</summary>
    public string FilePath(int user, SavedFamily family) => Path.Combine(Folder(user, family.FamilyId), family.FileName ?? "");

    public List<SavedFamily> List(int user)
    {
        string folder = Path.Combine(PageFolder, user.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!Directory.Exists(folder)) return new List<SavedFamily>();
        return Directory.GetDirectories(folder)
            .Select(d => int.TryParse(Path.GetFileName(d), out int id) ? Find(user, id) : null)
            .Where(f => f != null)
            .OrderBy(f => f!.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList()!;
    }

    public List<int> SavedIds(int user) => List(user).Select(f => f.FamilyId).ToList();

    public SavedFamily? Find(int user, int familyId)
    {
        string json = Path.Combine(Folder(user, familyId), "family.json");
        if (!File.Exists(json)) return null;
        using FileStream stream = File.OpenRead(json);
        var family = (SavedFamily?)new DataContractJsonSerializer(typeof(SavedFamily)).ReadObject(stream);
        if (family == null) return null;
        family.LockMessage ??= "";
        family.Thumbnail = File.Exists(Path.Combine(Folder(user, familyId), "thumbnail.png"))
            ? $"{user}/{familyId}/thumbnail.png" : null;
        return family;
    }

    /// <summary>
    /// The website's answer for this account: each checked family it no longer allows is locked,
    /// each it allows is unlocked, and families it wasn't asked about stay as they are.
    /// </summary>
    public void RecordAccess(int user, List<int> checkedIds, List<int> allowedIds)
    {
        foreach (SavedFamily family in List(user).Where(f => checkedIds.Contains(f.FamilyId)))
        {
            family.LockMessage = allowedIds.Contains(family.FamilyId) ? "" : LockedText;
            Write(user, family);
        }
    }

    public string? ReadPreview(int user, int familyId)
    {
        string preview = Path.Combine(Folder(user, familyId), "preview");
        return File.Exists(preview) ? File.ReadAllText(preview) : null;
    }

    public void SaveThumbnailInBackground(int user, int familyId, Uri address)
    {
        string folder = Folder(user, familyId);
        Directory.CreateDirectory(folder);
        FetchInBackground(address, Path.Combine(folder, "thumbnail.png"));
    }

    public void Remove(int user, int familyId)
    {
        string folder = Folder(user, familyId);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private void Write(int user, SavedFamily family)
    {
        using FileStream stream = File.Create(Path.Combine(Folder(user, family.FamilyId), "family.json"));
        new DataContractJsonSerializer(typeof(SavedFamily)).WriteObject(stream, family);
    }

    // A picture or preview that can't be fetched is simply not kept.
    private static void FetchInBackground(Uri address, string path) => Task.Run(async () =>
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(address);
            if (response.IsSuccessStatusCode) File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
        }
        catch (Exception) { }
    });
}
