/*
 * One finding of FbValidator: a message for the person who wrote the draft, and whether it stops
 * the build.
 */
namespace JalvoBex.Revit;

/// <summary>An error blocks the build; a warning is only shown.</summary>
internal sealed class FbIssue
{
    public bool IsError { get; set; }
    public string Message { get; set; }

    public override string ToString() => Message;
}
