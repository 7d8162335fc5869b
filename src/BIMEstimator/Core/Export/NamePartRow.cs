using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BIMEstimator.Core.Export;

/// <summary>An editable row of the Custom Name builder, with the part's value on the sample item.</summary>
public sealed class NamePartRow : INotifyPropertyChanged
{
    private string _parameter = "", _prefix = "", _suffix = "", _separator = "", _sample = "";

    public string Parameter { get => _parameter; set => Set(ref _parameter, value); }
    public string Prefix { get => _prefix; set => Set(ref _prefix, value); }
    public string Suffix { get => _suffix; set => Set(ref _suffix, value); }
    public string Separator { get => _separator; set => Set(ref _separator, value); }
    public string Sample { get => _sample; set => Set(ref _sample, value); }

    public static NamePartRow From(NamePart part) => new()
    {
        Parameter = part.Parameter, Prefix = part.Prefix, Suffix = part.Suffix, Separator = part.Separator,
    };

    public NamePart ToPart() => new()
    {
        Parameter = Parameter ?? "", Prefix = Prefix ?? "", Suffix = Suffix ?? "", Separator = Separator ?? "",
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref string field, string value, [CallerMemberName] string name = "")
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>A combo box entry: the value the settings store and the text the user sees.</summary>
public sealed record Choice(string Value, string Text)
{
    public override string ToString() => Text;
}
