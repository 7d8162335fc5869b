/*
 * Builds the truss builder's WPF dialog in code over one TrussBuilderState. Show pushes the state
 * onto the controls and Read pulls them back. The pick buttons and Build record the request in
 * state.Request and close with DialogResult true; Build first checks the site, the design's
 * Problem and the three types. Saved setups are applied, saved and deleted through TrussSetups.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalvoBex.Revit;

/// <summary>
/// Lets the user edit a truss design and its placement settings, held in one shared
/// TrussBuilderState, in a dialog built entirely in code. The constructor lays out the controls and
/// then calls Show to copy the state onto them, and Read copies them back. Every action that saves
/// or closes with a request calls Read first, so the state holds what is on screen. Pick roof, Pick
/// walls and Build store a TrussRequest in the state and close with DialogResult true, leaving the
/// caller to act on it, while Cancel closes with false. Build stays open and shows a message
/// instead when there is no site or the design reports a problem.
/// </summary>
internal sealed class TrussWindow : Window
{
    private readonly TrussBuilderState _state;
    private readonly List<FramingChoice> _choices;
    /// <summary>
    /// Lists every TrussShape value, so Show and Read can use the enum value itself as the selected
    /// item.
    /// </summary>
    private readonly ComboBox _shape = new() { ItemsSource = Enum.GetValues(typeof(TrussShape)) };
    /// <summary>
    /// ShowTypes treats All as no filter and compares the other two with each choice's Material.
    /// </summary>
    private readonly ComboBox _material = new() { ItemsSource = new[] { "Timber", "Steel", "All" } };
    private readonly ComboBox _top = new(), _bottom = new(), _web = new(), _setups = new();
    private readonly TextBox _span = new(), _pitch = new(), _overhang = new(), _heel = new(), _panels = new(),
        _ceiling = new(), _depth = new(), _spacing = new(), _inset = new(), _setupName = new();
    private readonly CheckBox _evenGaps = new() { Content = "Even gaps no wider than the spacing" };
    private readonly CheckBox _group = new() { Content = "Make one group and copy it" };
    private readonly TextBlock _problem = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public TrussWindow(TrussBuilderState state, List<FramingChoice> choices)
    {
        _state = state;
        _choices = choices;
        Title = TrussBuilderCommand.Title;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(12) };
        // The sizes are rounded to whole millimetres, so a span of 8400.4 reads 8400.
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = state.Site is { } site
                ? $"Site: {site.SpanMm:0} mm across, {site.LengthMm:0} mm long."
                : "No site yet: pick a roof or two walls.",
        });
        panel.Children.Add(Row("Shape", _shape));
        foreach (var (label, box) in new[]
                 {
                     ("Span (mm)", _span), ("Pitch (°)", _pitch), ("Overhang (mm)", _overhang), ("Heel (mm)", _heel),
                     ("Panels", _panels), ("Ceiling pitch (°)", _ceiling), ("Depth (mm)", _depth),
                     ("Spacing (mm)", _spacing), ("End inset (mm)", _inset),
                 })
            panel.Children.Add(Row(label, box));
        panel.Children.Add(_evenGaps);
        panel.Children.Add(_group);
        panel.Children.Add(Row("Material", _material));
        panel.Children.Add(Row("Top chords", _top));
        panel.Children.Add(Row("Bottom chords", _bottom));
        panel.Children.Add(Row("Webs", _web));
        // Only the material is written to the state as soon as it changes, so ShowTypes can filter
        // by it. Show setting this box also fires this handler.
        _material.SelectionChanged += (_, _) => { _state.Material = _material.SelectedItem as string ?? "All"; ShowTypes(); };

        panel.Children.Add(Row("Setup", _setups));
        panel.Children.Add(Row("Save as", _setupName));
        panel.Children.Add(Buttons(
            ("Apply setup", () =>
            {
                // ApplyTo changes the state, and Show then redraws every control from it, so edits
                // not yet read are replaced.
                if (_setups.SelectedItem is TrussSetup setup) { setup.ApplyTo(_state); Show(); }
            }),
            ("Save setup", () =>
            {
                // A blank name saves nothing. Read runs first so the setup records the values now
                // on screen rather than the ones last shown.
                if (string.IsNullOrWhiteSpace(_setupName.Text)) return;
                Read();
                TrussSetups.Save(TrussSetup.From(_setupName.Text.Trim(), _state));
                ShowSetups();
            }),
            ("Delete setup", () =>
            {
                // Deletes by name, then reloads the list so the removed setup disappears from it.
                if (_setups.SelectedItem is TrussSetup setup) { TrussSetups.Delete(setup.Name); ShowSetups(); }
            })));
        panel.Children.Add(_problem);
        panel.Children.Add(Buttons(
            ("Pick roof", () => Finish(TrussRequest.PickRoof)),
            ("Pick walls", () => Finish(TrussRequest.PickWalls)),
            ("Build", Build),
            ("Cancel", () => DialogResult = false)));
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Show();
        ShowSetups();
        // Any message the state carries in starts on the problem line.
        _problem.Text = state.Message ?? "";
    }

    /// <summary>The type chosen for a role, or null when none is.</summary>
    public FramingChoice? Chosen(TrussRole role) => Box(role).SelectedItem as FramingChoice;

    private ComboBox Box(TrussRole role) => role switch
    {
        TrussRole.TopChord => _top,
        TrussRole.BottomChord => _bottom,
        _ => _web,
    };

    /// <summary>
    /// Hides Window.Show inside this class, so calls here refill the controls rather than open the
    /// window.
    /// </summary>
    private new void Show()
    {
        var d = _state.Design;
        _shape.SelectedItem = d.Shape;
        // Numbers show with at most one decimal, so 30.24 shows as 30.2, and Read will then store
        // 30.2 even if the user never touched the box.
        _span.Text = $"{d.Span:0.#}";
        _pitch.Text = $"{d.PitchDegrees:0.#}";
        _overhang.Text = $"{d.Overhang:0.#}";
        _heel.Text = $"{d.HeelHeight:0.#}";
        _panels.Text = $"{d.Panels}";
        _ceiling.Text = $"{d.BottomPitchDegrees:0.#}";
        _depth.Text = $"{d.Depth:0.#}";
        _spacing.Text = $"{_state.SpacingMm:0.#}";
        _inset.Text = $"{_state.EndInsetMm:0.#}";
        _evenGaps.IsChecked = _state.EvenGaps;
        _group.IsChecked = _state.Group;
        _material.SelectedItem = _state.Material;
        ShowTypes();
    }

    /// <summary>Lists the types of the chosen material and selects each role's remembered type.</summary>
    private void ShowTypes()
    {
        // The same filtered list backs all three boxes.
        var shown = _choices.Where(c => _state.Material == "All" || c.Material == _state.Material).ToList();
        foreach (var (box, name) in new[] { (_top, _state.TopType), (_bottom, _state.BottomType), (_web, _state.WebType) })
        {
            box.ItemsSource = shown;
            // Selects the remembered type by name. When that name is not in the filtered list, the
            // first shown type is taken, and with an empty list nothing is, so Chosen gives null.
            box.SelectedItem = shown.FirstOrDefault(c => c.Name == name) ?? shown.FirstOrDefault();
        }
    }

    private void ShowSetups()
    {
        _setups.ItemsSource = TrussSetups.Load();
        _setups.DisplayMemberPath = nameof(TrussSetup.Name);
    }

    private void Read()
    {
        var d = _state.Design;
        if (_shape.SelectedItem is TrussShape shape) d.Shape = shape;
        d.Span = Number(_span, d.Span);
        d.PitchDegrees = Number(_pitch, d.PitchDegrees);
        d.Overhang = Number(_overhang, d.Overhang);
        d.HeelHeight = Number(_heel, d.HeelHeight);
        // A fractional panel count is cut toward zero, so 4.7 becomes 4.
        d.Panels = (int)Number(_panels, d.Panels);
        d.BottomPitchDegrees = Number(_ceiling, d.BottomPitchDegrees);
        d.Depth = Number(_depth, d.Depth);
        _state.SpacingMm = Number(_spacing, _state.SpacingMm);
        _state.EndInsetMm = Number(_inset, _state.EndInsetMm);
        _state.EvenGaps = _evenGaps.IsChecked == true;
        _state.Group = _group.IsChecked == true;
        // A role with no selection stores null as its type name.
        _state.TopType = Chosen(TrussRole.TopChord)?.Name;
        _state.BottomType = Chosen(TrussRole.BottomChord)?.Name;
        _state.WebType = Chosen(TrussRole.Web)?.Name;
    }

    private void Build()
    {
        Read();
        // The site is checked before the design, so a missing site is the only message shown until
        // one is picked.
        var problem = _state.Site is null ? "Pick a roof or two walls first."
            : _state.Design.Problem();
        if (problem != null) { _problem.Text = problem; return; }
        Finish(TrussRequest.Build);
    }

    private void Finish(TrussRequest request)
    {
        // Reading again means a pick request still keeps the edits made before it.
        Read();
        _state.Request = request;
        DialogResult = true;
    }

    /// <summary>
    /// Text that does not parse, empty text included, keeps the old value rather than giving zero.
    /// Parsing follows the current culture's number format.
    /// </summary>
    private static double Number(TextBox box, double old) => double.TryParse(box.Text, out var v) ? v : old;

    private static UIElement Row(string label, FrameworkElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The fixed label width lines the controls up, and the DockPanel lets its last child, the
        // control, fill the rest of the row.
        row.Children.Add(new TextBlock { Text = label, Width = 130, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(control);
        return row;
    }

    private static UIElement Buttons(params (string Text, Action Click)[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (text, click) in buttons)
        {
            var button = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(4, 0, 0, 0) };
            // Each button runs only its own action, given with its text.
            button.Click += (_, _) => click();
            row.Children.Add(button);
        }
        return row;
    }
}
