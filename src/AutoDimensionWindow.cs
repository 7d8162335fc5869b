/*
 * Builds a WPF dialog in code that edits a working copy of an auto-dimension setup and returns it
 * through Setup once the user confirms. Show pushes a setup onto the controls. Read pulls the
 * side, offset, type and EQ controls back into the copy, while each string's panel writes its
 * checkboxes and combo boxes straight into its own spec as they change. Any change to the list of
 * strings is followed by ShowStrings, which rebuilds every string panel so the indexes captured by
 * their buttons stay correct. Finish checks the copy before setting DialogResult, and the setup
 * buttons save, load, delete, export and import setups through Read and Show.
 */
namespace JalvoBex.Revit;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Where and what to dimension.
/// </summary>
internal sealed class AutoDimensionWindow : Window
{
    /// <summary>
    /// Marker placed first in the EQ type list. Read turns it into an empty EqDimensionType, and
    /// Show selects it whenever the stored EQ type isn't among this project's types.
    /// </summary>
    private const string SameType = "(same as the other strings)";

    /// <summary>
    /// One checkbox per entry of DimSides.All, keyed by that entry. Read walks DimSides.All rather
    /// than this dictionary, so the saved sides keep that list's order.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _sides = [];
    private readonly CheckBox _pickLine, _outerOnly;
    private readonly TextBox _first, _gap;
    private readonly StackPanel _strings;
    private readonly ComboBox _type, _eqType, _eqDisplay;
    private readonly TextBox _eqText;
    private readonly TextBlock _eqSample;
    private readonly TextBlock _problem;
    private readonly ComboBox _setups;
    private readonly TextBox _setupName;
    private readonly bool _imperial;
    private readonly List<string> _types;
    /// <summary>
    /// The working copy the controls edit. It is replaced on every Show, so code must not hold on
    /// to an older instance.
    /// </summary>
    private AutoDimensionSetup _setup;

    /// <summary>
    /// Read by the caller after the dialog closes. It holds the edits whether the user confirmed or
    /// cancelled, so the caller should check DialogResult first.
    /// </summary>
    public AutoDimensionSetup Setup => _setup;

    public AutoDimensionWindow(AutoDimensionSetup setup, List<string> dimensionTypes, string scope, bool imperial)
    {
        // Copied here and again in Show, so the caller's setup is never edited in place.
        _setup = setup.Copy();
        _types = dimensionTypes;
        _imperial = imperial;

        _pickLine = new CheckBox
        {
            Content = "Along a line I pick (click two points after this window closes)",
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Both events are wired before Show sets IsChecked, so loading a setup also runs
        // EnableSides through them.
        _pickLine.Checked += (_, _) => EnableSides();
        _pickLine.Unchecked += (_, _) => EnableSides();
        _outerOnly = new CheckBox
        {
            Content = "Only elements at the outer walls, up to their inside face",
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip =
                "Leaves out walls, doors and other elements deep inside the plan or on the far side, so witness lines stay short. Grids are always included.",
        };
        _first = Number();
        _gap = Number();
        _strings = new StackPanel();
        _type = new ComboBox();
        _eqType = new ComboBox();
        _eqDisplay = new ComboBox();
        _eqText = new TextBox { Width = 260 };
        _eqSample = Wrapped(Soft);
        _problem = Wrapped(Problem);
        _setups = new ComboBox { Width = 170 };
        _setupName = new TextBox { Width = 140, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Name for the setup" };

        Title = "Auto-dimension";
        Width = 760;
        Height = 820;
        MinWidth = 640;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

        var form = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };

        // The scope text is shown as given, in the darker Ink colour rather than the grey used for
        // hints.
        form.Children.Add(Step(1, "What to dimension", Wrapped(Ink, scope)));
        var panel = new WrapPanel();
        foreach (var side in DimSides.All)
        {
            var box = new CheckBox
            {
                Content = DimSides.Label(side),
                Margin = new Thickness(0, 0, 16, 0),
            };
            _sides[side] = box;
            panel.Children.Add(box);
        }
        form.Children.Add(Step(2, "Where",
            new StackPanel
            {
                Children =
                {
                    Wrapped(Soft, "Tick one side or more. Each side gets all the strings below, closest first."),
                    panel,
                    _pickLine,
                    _outerOnly,
                    Row("First string (" + (imperial ? "in" : "mm") + ")", _first,
                        "From the outermost element, on paper"),
                    Row("Between strings (" + (imperial ? "in" : "mm") + ")", _gap,
                        "On paper, so it looks the same at any scale"),
                },
            }));

        var addString = new Button
        {
            Content = "Add a string",
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Read's result is ignored here. A bad offset only shows the message in _problem, and the
        // new string is added anyway, starting with the "walls" kind ticked.
        addString.Click += (_, _) =>
        {
            Read();
            _setup.Strings.Add(new DimStringSpec { Kinds = { "walls" } });
            ShowStrings();
        };
        var example = new Button
        {
            Content = "Start from the example",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 4, 0, 0),
        };
        example.ToolTip = "Pattern lines, then doors, windows and walls, then walls, then the overall size.";
        // Replaces every current string with the default strings. Sides, offsets and types are
        // kept, because Read has just copied them onto the setup.
        example.Click += (_, _) =>
        {
            Read();
            _setup.Strings = AutoDimensionSetup.Default().Strings;
            ShowStrings();
        };
        form.Children.Add(Step(3, "Strings",
            new StackPanel
            {
                Children =
                {
                    Wrapped(Soft, "String 1 is closest to the elements. Tick what each string measures to."),
                    _strings,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { addString, example },
                    },
                },
            }));

        // The type combo shares the caller's list, while the EQ combo gets a new list with
        // SameType in front, so indexes in the two lists differ by one.
        _type.ItemsSource = _types;
        _eqType.ItemsSource = new[] { SameType }.Concat(_types).ToList();
        _eqDisplay.ItemsSource = EqDisplay.All.Select(EqDisplay.Label).ToList();
        // Both handlers refresh the sample line, so it follows the display choice and the count
        // text as they change.
        _eqDisplay.SelectionChanged += (_, _) => ShowEqSample();
        _eqText.TextChanged += (_, _) => ShowEqSample();
        form.Children.Add(Step(4, "Look",
            new StackPanel
            {
                Children =
                {
                    Row("Dimension type", _type),
                    Row("EQ runs show", _eqDisplay),
                    Row("Count text", _eqText, "{n} is the number of tiles"),
                    _eqSample,
                    Row("Type for EQ runs", _eqType),
                    Wrapped(Soft,
                        "For the count text, the tool makes a copy of the type named \"... - EQ count\" with that text as its equality formula."),
                },
            }));

        var use = Small("Use");
        var remove = Small("Delete");
        var save = Small("Save setup");
        var export = Small("Export...");
        var import = Small("Import...");
        export.ToolTip = "Save these settings to a file, to share with colleagues.";
        import.ToolTip = "Load settings from a file someone exported.";
        use.Click += (_, _) => UseSetup();
        remove.Click += (_, _) => DeleteSetup();
        save.Click += (_, _) => SaveSetup();
        export.Click += (_, _) => ExportSetup();
        import.Click += (_, _) => ImportSetup();
        var setupControls = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = "Saved setups:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                        _setups,
                        use,
                        remove,
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 6, 0, 0),
                    Children =
                    {
                        new TextBlock { Text = "Save as:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                        _setupName,
                        save,
                        export,
                        import,
                    },
                },
            },
        };

        var cancel = new Button { Content = "Cancel", Width = 90, Height = 30, IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        // IsDefault lets Enter run Finish, and the Cancel button's IsCancel closes the window on
        // Escape without validation.
        var ok = new Button { Content = "Dimension", Width = 120, Height = 30, IsDefault = true, FontWeight = System.Windows.FontWeights.SemiBold };
        ok.Click += (_, _) => Finish();

        // LastChildFill is off so the button pair stays docked right instead of stretching over
        // the space beside the setup controls.
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        DockPanel.SetDock(setupControls, Dock.Left);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(setupControls);
        bottom.Children.Add(buttons);

        // DockPanel docks children in the order they are added. Bottom goes in first, then the
        // problem text above it, and the scroll viewer added last fills whatever space remains.
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        DockPanel.SetDock(_problem, Dock.Bottom);
        root.Children.Add(_problem);
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // The saved list is filled before Show so the setup combo has a selection from the start.
        FillSetups();
        Show(_setup);
    }

    /// <summary>Shows a copy of the given setup, which stays untouched.</summary>
    private void Show(AutoDimensionSetup setup)
    {
        // The copy becomes the new working setup. The setup passed in, for example one just loaded
        // or imported, stays as it was.
        _setup = setup.Copy();
        foreach (var side in _sides)
        {
            side.Value.IsChecked = _setup.Sides.Contains(side.Key);
        }
        _pickLine.IsChecked = _setup.PickLine;
        _outerOnly.IsChecked = _setup.OuterOnly;
        _first.Text = Paper(_setup.FirstOffsetMm);
        _gap.Text = Paper(_setup.GapMm);
        // A stored type that this project lacks falls back to the first project type. If the
        // project has none, the selection is null, Read stores "", and Finish then refuses to
        // close.
        _type.SelectedItem = _types.Contains(_setup.DimensionType) ? _setup.DimensionType : _types.FirstOrDefault();
        _eqType.SelectedItem = _types.Contains(_setup.EqDimensionType) ? _setup.EqDimensionType : SameType;
        // IndexOf gives -1 for an unknown value, so Math.Max selects the first display mode.
        _eqDisplay.SelectedIndex = Math.Max(0, Array.IndexOf(EqDisplay.All, _setup.EqDisplay));
        _eqText.Text = _setup.EqText ?? "";
        // EnableSides and ShowEqSample are called explicitly because the Checked and
        // SelectionChanged events don't fire when the value is already the same.
        EnableSides();
        ShowStrings();
        ShowEqSample();
    }

    /// <summary>Copies the form onto the setup. False if a number is not there.</summary>
    private bool Read()
    {
        // Strings are not read here. Their panels have already written every tick and choice into
        // their specs.
        _setup.Sides = [.. DimSides.All.Where(side => _sides[side].IsChecked == true)];
        _setup.PickLine = _pickLine.IsChecked == true;
        _setup.OuterOnly = _outerOnly.IsChecked == true;
        _setup.DimensionType = _type.SelectedItem as string ?? "";
        // SameType is a const, so this is a constant pattern: the marker and an empty selection
        // both store "", which stands for using the main type.
        _setup.EqDimensionType = _eqType.SelectedItem is SameType or null ? "" : (_eqType.SelectedItem as string ?? "");
        // An index of -1 is clamped to the first display mode, so this lookup always finds a
        // value.
        _setup.EqDisplay = EqDisplay.All[Math.Max(0, _eqDisplay.SelectedIndex)];
        _setup.EqText = _eqText.Text;

        var ok = true;
        // Zero is a valid first offset, but the gap must be strictly positive. A failed field
        // keeps its previous value on the setup, so a false result leaves the setup partly
        // updated.
        if (TryPaper(_first, out var first) && first >= 0)
        {
            _setup.FirstOffsetMm = first;
        }
        else
        {
            ok = false;
        }
        if (TryPaper(_gap, out var gap) && gap > 0)
        {
            _setup.GapMm = gap;
        }
        else
        {
            ok = false;
        }
        if (!ok)
        {
            // Read only ever writes a message and never clears one. Finish clears _problem before
            // calling Read, so a message left by another button stays until then.
            _problem.Text = "Type a number for the offsets. The gap between strings must be more than 0.";
        }
        return ok;
    }

    private void EnableSides()
    {
        // Side boxes are only disabled, not unticked. Their ticks are still saved while a picked
        // line is used, and come back when picking is turned off.
        var picking = _pickLine.IsChecked == true;
        foreach (var side in _sides.Values)
        {
            side.IsEnabled = !picking;
        }
    }

    /// <summary>A line of example text, so what is ticked is plain without opening a Revit type.</summary>
    private void ShowEqSample()
    {
        // A -1 index is clamped to the first display mode, as in Read.
        var how = EqDisplay.All[Math.Max(0, _eqDisplay.SelectedIndex)];
        // Only the "formula" mode uses the count text, so the box can be typed in only then. Any
        // other mode than "value" falls to the last sentence.
        _eqText.IsEnabled = how == "formula";
        _eqSample.Text = how == "formula"
            ? "A run of 5 tiles will read: " + DimLayout.CountTextFor(_eqText.Text, 5)
            : how == "value"
                ? "A run of tiles will show its total length, with EQ ticks."
                : "Each tile space will read EQ.";
    }

    private void ShowStrings()
    {
        // Every panel is rebuilt from _setup.Strings. Each button captures its index when it is
        // built, so this has to run after any add, remove, swap or replacement of the list.
        _strings.Children.Clear();
        for (var i = 0; i < _setup.Strings.Count; i++)
        {
            _strings.Children.Add(StringPanel(i));
        }
    }

    private FrameworkElement StringPanel(int index)
    {
        // This spec is the list entry at the index right now. The handlers below write into it,
        // and reordering the list needs a rebuild to keep index and spec matched.
        var spec = _setup.Strings[index];

        var up = Small("Up");
        var down = Small("Down");
        var remove = Small("Remove");
        // Up is disabled on the first string and Down on the last, so Swap always gets an index
        // inside the list.
        up.IsEnabled = index > 0;
        down.IsEnabled = index < _setup.Strings.Count - 1;
        // Read runs before each move so the form fields are on the setup. Its false result doesn't
        // stop the move.
        up.Click += (_, _) => { Read(); Swap(index, index - 1); };
        down.Click += (_, _) => { Read(); Swap(index, index + 1); };
        remove.Click += (_, _) => { Read(); _setup.Strings.RemoveAt(index); ShowStrings(); };

        var header = new DockPanel { LastChildFill = false };
        var title = new TextBlock
        {
            Text = $"String {index + 1}"
                   + (index == 0 ? " (closest)" : index == _setup.Strings.Count - 1 && index > 0 ? " (outermost)" : ""),
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(title, Dock.Left);
        var reorder = new StackPanel { Orientation = Orientation.Horizontal };
        reorder.Children.Add(up);
        reorder.Children.Add(down);
        reorder.Children.Add(remove);
        DockPanel.SetDock(reorder, Dock.Right);
        header.Children.Add(title);
        header.Children.Add(reorder);

        var kinds = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (kind, label, tip) in DimKinds.All)
        {
            var box = new CheckBox
            {
                Content = label,
                ToolTip = tip,
                IsChecked = spec.Kinds.Contains(kind),
                Margin = new Thickness(0, 0, 14, 4),
                MinWidth = 130,
            };
            // Ticking updates the string directly, without rebuilding this window.
            box.Checked += (_, _) =>
            {
                // Guards against a duplicate, since the box can report Checked for a kind that is
                // already in the list.
                if (!spec.Kinds.Contains(kind))
                {
                    spec.Kinds.Add(kind);
                }
            };
            box.Unchecked += (_, _) => spec.Kinds.Remove(kind);
            kinds.Children.Add(box);
        }

        var walls = new ComboBox { ItemsSource = WallMeasure.All.Select(WallMeasure.Label).ToList() };
        // A stored value that isn't in WallMeasure.All gives -1 from IndexOf and is shown as the
        // first option. It is saved as that option only if the selection later changes.
        walls.SelectedIndex = Math.Max(0, Array.IndexOf(WallMeasure.All, spec.WallsTo));
        // The clamp keeps the lookup valid if the selection is ever cleared to -1. The families
        // combo below follows the same rule.
        walls.SelectionChanged += (_, _) => spec.WallsTo = WallMeasure.All[Math.Max(0, walls.SelectedIndex)];

        var families = new ComboBox { ItemsSource = FamilyMeasure.All.Select(FamilyMeasure.Label).ToList() };
        families.SelectedIndex = Math.Max(0, Array.IndexOf(FamilyMeasure.All, spec.FamiliesTo));
        families.SelectionChanged += (_, _) => spec.FamiliesTo = FamilyMeasure.All[Math.Max(0, families.SelectedIndex)];

        var overallOnly = new CheckBox
        {
            Content = "Overall only: just the first and last",
            IsChecked = spec.OverallOnly,
            Margin = new Thickness(0, 4, 16, 0),
        };
        overallOnly.Checked += (_, _) => spec.OverallOnly = true;
        overallOnly.Unchecked += (_, _) => spec.OverallOnly = false;

        var pattern = new CheckBox
        {
            Content = "Pattern runs as EQ",
            IsChecked = spec.Eq,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "Each run of pattern lines becomes its own dimension, shown as equal. The pieces to the walls stay as sizes.",
        };
        pattern.Checked += (_, _) => spec.Eq = true;
        pattern.Unchecked += (_, _) => spec.Eq = false;

        var panel = new Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0xE1, 0xE6)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 6, 0, 0),
            Background = System.Windows.Media.Brushes.White,
            Child = new StackPanel
            {
                Children =
                {
                    header,
                    kinds,
                    Row("Walls and columns to", walls, "Exterior is the outside of the wall, or the column face further out"),
                    Row("Families to", families, "Doors, windows and other families"),
                    new WrapPanel { Children = { overallOnly, pattern } },
                },
            },
        };
        return panel;
    }

    private void Swap(int a, int b)
    {
        // Plain swap of two entries, followed by a rebuild so titles and the Up and Down states
        // match the new order.
        var moved = _setup.Strings[a];
        _setup.Strings[a] = _setup.Strings[b];
        _setup.Strings[b] = moved;
        ShowStrings();
    }

    private void Finish()
    {
        // Cleared before validation, so only the first failing check's message is shown.
        _problem.Text = "";
        if (!Read())
        {
            return;
        }
        // A side is required only when no line is picked. Sides ticked while picking pass through
        // unchecked.
        if (!_setup.PickLine && _setup.Sides.Count == 0)
        {
            _problem.Text = "Tick at least one side, or choose to pick a line.";
            return;
        }
        // At least one string must measure something. Strings with no kinds ticked may stay
        // alongside it.
        if (_setup.Strings.Count == 0 || _setup.Strings.All(s => s.Kinds.Count == 0))
        {
            _problem.Text = "Add a string and tick what it measures to.";
            return;
        }
        if (string.IsNullOrEmpty(_setup.DimensionType))
        {
            // DimensionType is empty only when the project has no types to choose from, as Show
            // falls back to the first type whenever one exists.
            _problem.Text = "This project has no linear dimension types to use.";
            return;
        }
        // Setting DialogResult closes a window shown with ShowDialog. Setup then holds the checked
        // working copy.
        DialogResult = true;
    }

    private void FillSetups()
    {
        // Only the names are kept in the combo. UseSetup loads the list again to find the setup
        // behind a name.
        _setups.ItemsSource = AutoDimensionSetups.Load().Select(s => s.Name).ToList();
        if (_setups.Items.Count > 0)
        {
            // The first saved setup is preselected, but it isn't applied until Use is clicked.
            _setups.SelectedIndex = 0;
        }
    }

    private void UseSetup()
    {
        // Matches by exact name and takes the first match. A name gone since the list was filled
        // finds nothing, and the form stays as it is.
        var setup = AutoDimensionSetups.Load().FirstOrDefault(s => s.Name == _setups.SelectedItem as string);
        if (setup is not null)
        {
            Show(setup);
        }
    }

    private void SaveSetup()
    {
        // The name is trimmed before the empty check and before comparing with saved names, so " A
        // " and "A" count as the same setup.
        var name = _setupName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Type a name for the setup in the box next to Save setup.", Title);
            return;
        }
        // A bad offset stops the save, leaving the message from Read on screen.
        if (!Read())
        {
            return;
        }
        if (AutoDimensionSetups.Load().Any(s => s.Name == name)
            && MessageBox.Show(this, "Replace the setup \"" + name + "\"?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Saves a copy carrying the new name, so the working setup itself keeps its old name.
            AutoDimensionSetups.Save(_setup.Copy(name));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The setup couldn't be saved: " + ex.Message, Title);
            return;
        }
        _setupName.Text = "";
        FillSetups();
        // The list is reloaded first so the new name exists in it, then it is selected.
        _setups.SelectedItem = name;
    }

    private void DeleteSetup()
    {
        if (_setups.SelectedItem is not string name)
        {
            return;
        }
        if (MessageBox.Show(this, "Delete the setup \"" + name + "\"?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            AutoDimensionSetups.Delete(name);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The setup couldn't be deleted: " + ex.Message, Title);
        }
        // Runs after a failed delete as well, so the list always shows what storage now holds.
        FillSetups();
    }

    /// <summary>A setup as a text file, to share with colleagues.</summary>
    private void ExportSetup()
    {
        if (!Read())
        {
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Auto-dimension setup (*.json)|*.json",
            FileName = (_setupName.Text.Trim().Length > 0 ? _setupName.Text.Trim() : "Auto-dimension setup") + ".json",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The name written inside the file is the chosen file name without its extension, not
            // the text of the name box. For example, "Tiles.json" gives the name "Tiles".
            System.IO.File.WriteAllText(dialog.FileName, _setup.Copy(System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)).ToJson());
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The file couldn't be saved: " + ex.Message, Title);
        }
    }

    /// <summary>A setup someone else exported, loaded into the window to review before using.</summary>
    private void ImportSetup()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Auto-dimension setup (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        AutoDimensionSetup? setup;
        try
        {
            // Only I/O and access errors are caught around reading. A null from FromJson is
            // reported below as not being a setup.
            setup = AutoDimensionSetup.FromJson(System.IO.File.ReadAllText(dialog.FileName));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The file couldn't be read: " + ex.Message, Title);
            return;
        }
        if (setup is null)
        {
            MessageBox.Show(this, "That file isn't an auto-dimension setup.", Title);
            return;
        }
        // The imported setup is only shown, not saved, so the user can look it over and then Save
        // setup or Dimension.
        Show(setup);
        // Fills the name box from the file's own name, or from the file name when the stored name
        // is blank, so Save setup can be clicked straight away.
        _setupName.Text = string.IsNullOrWhiteSpace(setup.Name)
            ? System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)
            : setup.Name;
    }

    private string Paper(double mm)
    {
        // Setups hold millimetres. Imperial projects show inches to three decimals, metric ones
        // millimetres to one. For example, 6.35 mm shows as "0.25" and 12.34 mm as "12.3".
        var value = _imperial ? mm / 25.4 : mm;
        return value.ToString(_imperial ? "0.###" : "0.#", System.Globalization.CultureInfo.CurrentCulture);
    }

    private bool TryPaper(TextBox box, out double mm)
    {
        // A space between a whole number and its fraction becomes a dash, then the other spaces
        // and a trailing inch mark are removed, so 3 1/2" becomes "3-1/2".
        var text = System.Text.RegularExpressions.Regex.Replace(box.Text.Trim(), @"(\d)\s+(?=\d+\s*/)", "$1-").Replace(" ", "").TrimEnd('"');
        // Tries the user's culture first, then the invariant one, so "2.5" still parses where the
        // culture uses a comma for decimals.
        var ok = double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value)
                 || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        // 1/4 or 3-1/2, as written on a drawing.
        if (!ok && _imperial && text.Contains('/'))
        {
            // With "3-1/2", the split gives "3" and "1/2". The fraction is 1 / 2 = 0.5, the whole
            // part brings it to 3.5 inches, and 3.5 × 25.4 gives 88.9 mm.
            var parts = text.Split('-');
            var fraction = parts[^1].Split('/');
            if (fraction.Length == 2
                && double.TryParse(fraction[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var top)
                && double.TryParse(fraction[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var bottom)
                && bottom != 0)
            {
                value = top / bottom;
                ok = true;
                // Without a dash, as in "1/4", the fraction alone gives 0.25 inches, which is 6.35
                // mm. With a dash, the part before it must parse, and the total must be zero or
                // more.
                if (parts.Length == 2)
                {
                    ok = double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var whole) && (value += whole) >= 0;
                }
            }
        }
        // Inches are turned back into millimetres. Metric input is taken as millimetres already.
        // On failure the result is 0 and must not be used.
        mm = ok ? (_imperial ? value * 25.4 : value) : 0;
        return ok;
    }

    /// <summary>
    /// The shared look of the small action buttons, with a left margin so neighbours in a row stand
    /// apart.
    /// </summary>
    private static Button Small(string text) => new()
    {
        Content = text,
        Padding = new Thickness(10, 3, 10, 3),
        Margin = new Thickness(6, 0, 0, 0),
    };

    private static readonly System.Windows.Media.Brush Ink = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0x29, 0x33));
    private static readonly System.Windows.Media.Brush Soft = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x93, 0x9E));
    private static readonly System.Windows.Media.Brush Problem = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB4, 0x23, 0x18));

    /// <summary>
    /// Wrapping text block in Ink unless a brush is given, so hints pass Soft and the error line
    /// passes Problem.
    /// </summary>
    private static TextBlock Wrapped(System.Windows.Media.Brush? brush = null, string text = "") => new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = brush ?? Ink,
        Text = text,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// Right-aligned so numbers of different lengths line up in the offset rows.
    /// </summary>
    private static TextBox Number() => new() { Width = 90, TextAlignment = TextAlignment.Right };

    /// <summary>A label over to the left, the input after it, the rest of the line for a note.</summary>
    private static FrameworkElement Row(string label, FrameworkElement input, string? help = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        // Three columns: a fixed 150 for the label so all rows align, the input at its own width,
        // and the rest for the note.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        // Combo boxes are stretched to 260 so every type and measure list in the form has the same
        // width. Other inputs keep their own width.
        if (input is ComboBox)
        {
            input.Width = 260;
        }
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);
        if (help is not null)
        {
            var note = new TextBlock
            {
                Text = help,
                Foreground = Soft,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(note, 2);
            grid.Children.Add(note);
        }
        return grid;
    }

    /// <summary>A numbered step: the figure, its title, then what goes with it.</summary>
    private static FrameworkElement Step(int number, string title, FrameworkElement content)
    {
        // A 22 by 22 circle, since a corner radius of 11 is half its size, with the step number
        // centred in white.
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Ink,
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock
            {
                Text = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(badge);
        heading.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var step = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        step.Children.Add(heading);
        // The left margin of 30 matches the badge width plus its gap, so the content lines up
        // under the title rather than the number.
        step.Children.Add(new Border { Margin = new Thickness(30, 6, 0, 0), Child = content });
        return step;
    }
}
