using System.ComponentModel;
using Autodesk.Revit.DB;

namespace BIMEstimator.Core.Export;

/// <summary>One sheet or printable view on offer in the Export dialog, with its tick and custom name.</summary>
public sealed class ExportItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private string _customName = "";

    public ElementId Id { get; set; } = ElementId.InvalidElementId;
    public View View { get; set; } = null!;
    public bool IsSheet { get; set; }
    public string SheetNumber { get; set; } = "";
    /// <summary>The sheet's name, or the view's name for a view.</summary>
    public string SheetName { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Size { get; set; } = "";

    public bool IsChecked
    {
        get => _isChecked;
        set { if (_isChecked != value) { _isChecked = value; Changed(nameof(IsChecked)); } }
    }

    /// <summary>The file name, without extension, that the name parts give.</summary>
    public string CustomName
    {
        get => _customName;
        set { if (_customName != value) { _customName = value; Changed(nameof(CustomName)); } }
    }

    /// <summary>Shown beside the name in the export order lists: "Sheet, A1" or the view's type.</summary>
    public string Detail => IsSheet ? (Size == "" ? "Sheet" : "Sheet, " + Size) : View?.ViewType.ToString() ?? "View";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
