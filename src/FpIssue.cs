/*
 * Holds one check finding as an immutable message, returned by ToString, with an optional plan
 * element id.
 */
namespace JalvoBex.Revit;

/* One finding: a message for the user and an optional id pointing back at the plan element. */
internal sealed class FpIssue
{
    public FpIssue(string message, string? id = null)
    {
        Message = message;
        Id = id;
    }

    public string Message { get; }
    public string? Id { get; }

    public override string ToString() => Message;
}
