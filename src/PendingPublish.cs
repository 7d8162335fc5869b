/*
 * A family waiting on the publish page: the copy of its file that will be uploaded and the data
 * read from it.
 */
namespace JalvoBex.Revit;

internal sealed class PendingPublish
{
    public PublishData Data = new();
    public string FilePath = "";
    public string FileName => Path.GetFileName(FilePath);
    public long FileSize => new FileInfo(FilePath).Length;
}
