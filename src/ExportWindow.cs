/*
 * Builds a three-tab WPF window entirely in code and drives a SheetExporter from it. The shared
 * _items collection holds every sheet and view, and three things read it. Its ticks and order feed
 * the Selection grid through a filtered view. They also feed the per-format export order lists
 * through SyncOrder. Its CustomName values are rewritten by RefreshNames from the name-part rows.
 * ReadSettings turns control state into ExportSettings, and ApplySettings pushes settings back;
 * ApplySettings runs at start with the last-used file and again on Load settings. RunExport checks
 * the options, remembers them, hands the two order lists to the exporter and pumps the dispatcher
 * from its progress callback, so Stop and closing can set a flag that the callback returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BIMEstimator.Core.Export;

namespace JalvoBex.Revit
{
    // The export dialog: choose what to export, in what order, with what name.
    // Three tabs: the sheets and views with their custom name, the formats and their options,
    // and the folder, paper and export order.
    internal sealed class ExportWindow : Window
    {
        /// <summary>
        /// The remembered options live in a per-user file under the roaming application data
        /// folder. LoadLastUsed reads it once from the constructor. SaveLastUsed writes it after
        /// each export that passes its checks, and again when the window closes.
        /// </summary>
        private static readonly string LastUsedPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalvoBex", "export-settings.json");

        private readonly SheetExporter _exporter;
        /// <summary>
        /// Every sheet and view passed in, in the Selection tab's order. Sorting and Move up/down
        /// reorder this collection in place, so its order is what Reset gives the export lists and
        /// decides how items ticked together are appended to them.
        /// </summary>
        private readonly ObservableCollection<ExportItem> _items;
        /// <summary>
        /// The grid shows this filtered view rather than the collection itself. Its filter is
        /// IsShown, which reads the radio buttons, the set and the search box, so each of those
        /// must call Refresh when it changes.
        /// </summary>
        private readonly ICollectionView _view;
        private readonly List<ExportSet> _sets;
        private readonly List<string> _dwgSetups;
        private readonly ObservableCollection<string> _parameterNames;
        /// <summary>
        /// The editable rows of the Custom Name builder. The constructor hooks each row added here,
        /// so any edit rebuilds every item's name. Parts turns these rows into the NamePart list
        /// the exporter uses.
        /// </summary>
        private readonly ObservableCollection<NamePartRow> _parts = new ObservableCollection<NamePartRow>();

        // Lists the sheets and views on the first tab.
        private readonly RadioButton _showAll = new RadioButton { Content = "All", IsChecked = true, GroupName = "ExportShow", Margin = new Thickness(0, 0, 12, 0) };
        /// <summary>
        /// The four show options share one group, so exactly one of them is checked at a time.
        /// </summary>
        private readonly RadioButton _showViews = new RadioButton { Content = "Views", GroupName = "ExportShow", Margin = new Thickness(0, 0, 12, 0) };
        private readonly RadioButton _showSheets = new RadioButton { Content = "Sheets", GroupName = "ExportShow", Margin = new Thickness(0, 0, 12, 0) };
        private readonly RadioButton _showSet = new RadioButton { Content = "Set:", GroupName = "ExportShow", Margin = new Thickness(0, 0, 6, 0) };
        /// <summary>
        /// Enabled only while the Set radio button is checked; see the Checked handlers in
        /// SelectionTab.
        /// </summary>
        private readonly ComboBox _set = new ComboBox { Width = 200, IsEnabled = false };
        private readonly TextBox _search = new TextBox { Width = 180 };
        private readonly DataGrid _grid = new DataGrid();
        private readonly TextBlock _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        // The custom name builder, below the list.
        private readonly DataGrid _partsGrid = new DataGrid();
        /// <summary>
        /// Shows the sample item's custom name, and RefreshSamples writes it.
        /// </summary>
        private readonly TextBlock _example = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) };

        // The format tab.
        private readonly CheckBox _pdf = new CheckBox { Content = "PDF", Margin = new Thickness(0, 0, 18, 0), FontWeight = FontWeights.SemiBold };
        private readonly CheckBox _dwg = new CheckBox { Content = "CAD (DWG)", FontWeight = FontWeights.SemiBold };
        /// <summary>
        /// _separate and _combine share a group, so checking one unchecks the other; ReadSettings
        /// stores only whether _combine is checked.
        /// </summary>
        private readonly RadioButton _separate = new RadioButton { Content = "A separate file for each sheet or view, with its custom name", GroupName = "ExportCombine", IsChecked = true };
        private readonly RadioButton _combine = new RadioButton { Content = "One file with everything, named:", GroupName = "ExportCombine", Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBox _combinedName = new TextBox { Margin = new Thickness(20, 4, 0, 0) };
        /// <summary>
        /// Each Choice pairs the value that ReadSettings stores with the text the user sees. Value
        /// and Select work only on the stored value, so renaming a value makes older saved settings
        /// fall back to the first choice.
        /// </summary>
        private readonly ComboBox _placement = Combo(
            new Choice("Center", "In the centre of the paper"), new Choice("LowerLeft", "In the lower-left corner"));
        private readonly ComboBox _zoom = Combo(new Choice("FitToPage", "Fit to the paper"), new Choice("Zoom", "Zoom to a percentage:"));
        private readonly TextBox _zoomPercent = new TextBox { Width = 50, Margin = new Thickness(6, 0, 0, 0) };
        private readonly ComboBox _processing = Combo(
            new Choice("Vector", "Vector (sharp lines, smaller files)"), new Choice("Raster", "Raster (picture of each page)"));
        private readonly ComboBox _rasterQuality = Combo(
            new Choice("Low", "Low"), new Choice("Medium", "Medium"), new Choice("High", "High"), new Choice("Presentation", "Presentation (best)"));
        /// <summary>
        /// The values are formatted with the invariant culture, and ReadSettings and ApplySettings
        /// parse and format them the same way, so the stored number doesn't depend on the user's
        /// locale.
        /// </summary>
        private readonly ComboBox _resolution = Combo(PdfExportSettings.Resolutions.Select(r => new Choice(r.ToString(System.Globalization.CultureInfo.InvariantCulture), r + " dpi")).ToArray());
        private readonly ComboBox _colors = Combo(
            new Choice("Color", "Colour"), new Choice("GrayScale", "Grayscale"), new Choice("BlackLine", "Black lines"));
        private readonly CheckBox _hidePlanes = new CheckBox { Content = "Hide reference and work planes" };
        private readonly CheckBox _hideTags = new CheckBox { Content = "Hide unreferenced view tags" };
        private readonly CheckBox _hideScope = new CheckBox { Content = "Hide scope boxes" };
        private readonly CheckBox _hideCrop = new CheckBox { Content = "Hide crop regions" };
        private readonly CheckBox _halftone = new CheckBox { Content = "Replace halftone with thin lines" };
        private readonly CheckBox _blueLinks = new CheckBox { Content = "Show links in blue" };
        private readonly CheckBox _mask = new CheckBox { Content = "Hide lines hidden by other lines (vector only)" };

        /// <summary>
        /// Filled in FormatTab with an empty value meaning None, then one entry for each setup name
        /// passed to the constructor. It starts with no selection; ApplySettings selects one.
        /// </summary>
        private readonly ComboBox _setup = new ComboBox();
        private readonly ComboBox _version = Combo(
            new Choice("R2018", "AutoCAD 2018"), new Choice("R2013", "AutoCAD 2013"),
            new Choice("R2010", "AutoCAD 2010"), new Choice("R2007", "AutoCAD 2007"));
        private readonly ComboBox _units = Combo(
            new Choice("Default", "Same as the project"), new Choice("Millimeter", "Millimetres"),
            new Choice("Centimeter", "Centimetres"), new Choice("Meter", "Metres"),
            new Choice("Inch", "Inches"), new Choice("Foot", "Feet"));
        private readonly ComboBox _coordinates = Combo(
            new Choice("Internal", "Project internal"), new Choice("Shared", "Shared"));
        private readonly ComboBox _xrefs = Combo(
            new Choice("Xrefs", "Each view as its own file, linked as an external reference"),
            new Choice("Merged", "Everything in one file"));
        private readonly ComboBox _dwgColors = Combo(
            new Choice("IndexColors", "Index colours (255 AutoCAD colours)"),
            new Choice("TrueColor", "True colours (as in Revit)"));
        private readonly ComboBox _solids = Combo(
            new Choice("Polymesh", "Polymesh"), new Choice("ACIS", "ACIS solids"));
        private readonly ComboBox _layers = Combo(
            new Choice("AIA", "AIA (American)"), new Choice("ISO13567", "ISO 13567"),
            new Choice("CP83", "CP83 (Singapore)"), new Choice("BS1192", "BS 1192 (British)"));
        private readonly CheckBox _dwgHideScope = new CheckBox { Content = "Hide scope boxes" };
        private readonly CheckBox _dwgHidePlanes = new CheckBox { Content = "Hide reference planes" };
        private readonly CheckBox _dwgHideTags = new CheckBox { Content = "Hide unreferenced view tags" };
        private readonly StackPanel _plainDwg = new StackPanel();   // The options used when no setup is chosen.

        /// <summary>
        /// Null until FormatTab builds it, which is why UpdateFormatChoices checks it before use.
        /// </summary>
        private GroupBox _pdfBox;                                   // The PDF options, shown when PDF is ticked.
        private GroupBox _dwgBox;                                   // The DWG options, shown when DWG is ticked.

        // The export tab.
        private readonly TextBox _folder = new TextBox();
        private readonly CheckBox _separateFolders = new CheckBox
        {
            Content = "When exporting both, put them in separate PDF and DWG folders inside it",
            Margin = new Thickness(0, 8, 0, 0)
        };
        private readonly CheckBox _overwrite = new CheckBox
        {
            Content = "Replace files that already exist. Otherwise, new files get (2), (3) and so on added to their names.",
            Margin = new Thickness(0, 6, 0, 0)
        };
        private readonly ComboBox _paperSize = Combo(
            new Choice("Default", "Use each sheet's own size"),
            new Choice("ISO_A0", "A0"), new Choice("ISO_A1", "A1"), new Choice("ISO_A2", "A2"),
            new Choice("ISO_A3", "A3"), new Choice("ISO_A4", "A4"),
            new Choice("ANSI_A", "ANSI A (Letter)"), new Choice("ANSI_B", "ANSI B (Tabloid)"),
            new Choice("ANSI_C", "ANSI C"), new Choice("ANSI_D", "ANSI D"), new Choice("ANSI_E", "ANSI E"),
            new Choice("ARCH_A", "ARCH A"), new Choice("ARCH_B", "ARCH B"), new Choice("ARCH_C", "ARCH C"),
            new Choice("ARCH_D", "ARCH D"), new Choice("ARCH_E", "ARCH E"), new Choice("ARCH_E1", "ARCH E1"));
        private readonly ComboBox _orientation = Combo(
            new Choice("Auto", "Automatic"), new Choice("Portrait", "Portrait"), new Choice("Landscape", "Landscape"));
        /// <summary>
        /// SetRunning enables Export and Stop opposite each other, so only one can be pressed at a
        /// time.
        /// </summary>
        private readonly Button _export = new Button { Content = "Export", Width = 110, Height = 30, FontWeight = FontWeights.SemiBold };
        private readonly Button _stop = new Button { Content = "Stop", Width = 80, Height = 30, Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        private readonly ProgressBar _progress = new ProgressBar { Height = 18, Minimum = 0, Maximum = 100 };
        private readonly TextBlock _percent = new TextBlock { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Text = "0%" };
        private readonly TextBox _report = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Margin = new Thickness(0, 10, 0, 0)
        };
        /// <summary>
        /// Collapsed when an export starts and shown again when it ends, so it always refers to the
        /// latest result.
        /// </summary>
        private readonly Button _openFolder = new Button
        {
            Content = "Open folder", Width = 110, Height = 26, Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        private readonly TabControl _tabs = new TabControl();
        private readonly StackPanel _bottomButtons = new StackPanel { Orientation = Orientation.Horizontal };

        /// <summary>
        /// SetRunning disables this as a whole, so the folder and paper can't change during an
        /// export.
        /// </summary>
        private UIElement _exportOptions;                   // The folder and paper options.

        // The export order of each format.
        private readonly ObservableCollection<ExportItem> _pdfOrder = new ObservableCollection<ExportItem>();
        /// <summary>
        /// Holds only the ticked items that have no DWG skip reason, while _pdfOrder holds every
        /// ticked item. SyncOrder keeps both in step with the ticks without disturbing the order
        /// the user has set.
        /// </summary>
        private readonly ObservableCollection<ExportItem> _dwgOrder = new ObservableCollection<ExportItem>();
        private readonly ListBox _pdfList = OrderList();
        private readonly ListBox _dwgList = OrderList();
        private readonly TextBlock _pdfOrderNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 4) };
        private readonly TextBlock _dwgOrderNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 4) };
        /// <summary>
        /// Created in ExportTab; UpdateOrderNotes does nothing while they're still null.
        /// </summary>
        private GroupBox _pdfOrderBox;
        private GroupBox _dwgOrderBox;
        /// <summary>
        /// SetRunning disables this during an export, so the order can't change while files are
        /// being written.
        /// </summary>
        private UIElement _orderPanel;

        /// <summary>
        /// True only between the two SetRunning calls in RunExport; OnClosing reads it to turn a
        /// close into a stop request.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set by the Stop button, or by closing during an export, and read by the progress
        /// callback, whose false return asks the exporter to stop. SetRunning clears it at both the
        /// start and the end of a run.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Together with _sortedBy, this remembers the last sort so that a second click on the same
        /// column reverses it.
        /// </summary>
        private bool _sortAscending = true;
        private DataGridColumn _sortedBy;
        /// <summary>
        /// The folder of the last export result, which the Open folder button opens.
        /// </summary>
        private string _lastFolder;

        /// <summary>
        /// Builds all three tabs before it applies the remembered settings. ApplySettings ends by
        /// calling UpdateFormatChoices, RefreshNames and Ticked, and these touch controls and order
        /// boxes that only the tab builders create.
        /// </summary>
        public ExportWindow(SheetExporter exporter, List<ExportItem> items, List<ExportSet> sets,
                            List<string> parameterNames, List<string> dwgSetups)
        {
            _exporter = exporter;
            // Copied into an observable collection, so sorting and moving raise change
            // notifications for the bound grid.
            _items = new ObservableCollection<ExportItem>(items);
            _sets = sets;
            _dwgSetups = dwgSetups;
            _parameterNames = new ObservableCollection<string>(parameterNames);

            // This default view is shared by anything bound to _items. Filtering it here is what
            // hides rows in the grid, and it is also what Shown enumerates.
            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = o => IsShown((ExportItem)o);

            Title = "Export PDF / DWG";
            Width = 980;
            Height = 720;
            MinWidth = 760;
            MinHeight = 560;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The order matters: FormatTab creates _pdfBox and _dwgBox, and ExportTab creates the
            // order boxes, before ApplySettings can run any handler that uses them.
            _tabs.Items.Add(new TabItem { Header = "1. Selection", Content = SelectionTab() });
            _tabs.Items.Add(new TabItem { Header = "2. Format", Content = FormatTab() });
            _tabs.Items.Add(new TabItem { Header = "3. Export", Content = ExportTab() });

            var saveSettings = new Button { Content = "Save settings...", Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 8, 0) };
            var loadSettings = new Button { Content = "Load settings...", Height = 26, Padding = new Thickness(10, 0, 10, 0) };
            // IsCancel makes Esc click this button, and closing goes through OnClosing whichever
            // way it starts.
            var close = new Button { Content = "Close", Width = 86, Height = 26, IsCancel = true };
            saveSettings.Click += (s, e) => SaveSettingsFile();
            loadSettings.Click += (s, e) => LoadSettingsFile();
            close.Click += (s, e) => Close();
            // Only save and load go into _bottomButtons, which SetRunning disables. Close stays
            // usable, so closing can still ask a running export to stop.
            _bottomButtons.Children.Add(saveSettings);
            _bottomButtons.Children.Add(loadSettings);

            // LastChildFill is off, so the button panel and note keep their natural width instead
            // of stretching.
            var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            DockPanel.SetDock(close, Dock.Right);
            bottom.Children.Add(close);
            bottom.Children.Add(_bottomButtons);
            bottom.Children.Add(new TextBlock { Text = "Settings files leave out the ticked sheets, sets and folder, so they work in any project.",
                Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });

            var root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(_tabs);
            Content = root;

            // Rebuilding the names whenever anything changes keeps the Selection tab's Custom Name
            // and the Export tab's order lists in step.
            _parts.CollectionChanged += (s, e) =>
            {
                // Rows are hooked here, before ApplySettings adds the saved parts, so loaded rows
                // get the handler too. Removed rows are unhooked, so edits to a discarded row no
                // longer rebuild the names.
                if (e.NewItems != null) foreach (NamePartRow row in e.NewItems) row.PropertyChanged += PartChanged;
                if (e.OldItems != null) foreach (NamePartRow row in e.OldItems) row.PropertyChanged -= PartChanged;
                // Adding, removing or moving a row changes the names, so the names of every item
                // are rebuilt on each change.
                RefreshNames();
            };
            // Each tick or untick of any item, whether from the grid, the buttons or a set,
            // recounts and resyncs the export lists. Ticking many items at once runs Ticked once
            // for each item.
            foreach (var item in _items)
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(ExportItem.IsChecked)) Ticked();
                };

            // Settings come from the last-used file, or defaults if there is no file or it can't
            // be read. The folder comes from them too, falling back to DefaultFolder when it is
            // blank.
            ApplySettings(LoadLastUsed());
            // OnClosing turns a close during an export into a stop request, and otherwise saves
            // the current options.
            Closing += OnClosing;
        }

        // The first tab: the list of sheets and views, to choose from.
        private UIElement SelectionTab()
        {
            // Each radio button enables the set list only for Set, then re-runs ShowSetChanged.
            // That re-filters the list and, for Set, also replaces the ticks.
            foreach (var r in new[] { _showAll, _showViews, _showSheets, _showSet })
                r.Checked += (s, e) => { _set.IsEnabled = _showSet.IsChecked == true; ShowSetChanged(); };

            foreach (var set in _sets) _set.Items.Add(set);
            // With no sets, the Set option can't be chosen and the combo keeps no selection.
            if (_sets.Count == 0)
            {
                _showSet.IsEnabled = false;
                _showSet.ToolTip = "This project has no saved sets. Make one in File > Print > Print Range > Selected views/sheets.";
            }
            else _set.SelectedIndex = 0;
            // Picking another set while Set is shown re-ticks the list to that set's members.
            _set.SelectionChanged += (s, e) => ShowSetChanged();
            // Every keystroke re-runs the filter over all items.
            _search.TextChanged += (s, e) => _view.Refresh();

            var top = new StackPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(new TextBlock { Text = "Show:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            foreach (UIElement e in new UIElement[] { _showAll, _showViews, _showSheets, _showSet })
            {
                ((FrameworkElement)e).VerticalAlignment = VerticalAlignment.Center;
                top.Children.Add(e);
            }
            top.Children.Add(_set);
            top.Children.Add(new TextBlock { Text = "Search:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 6, 0) });
            top.Children.Add(_search);

            // Bound to the filtered view, so only items that pass IsShown appear, in the view's
            // current order.
            _grid.ItemsSource = _view;
            _grid.AutoGenerateColumns = false;
            _grid.CanUserAddRows = false;
            _grid.CanUserDeleteRows = false;
            _grid.CanUserReorderColumns = false;
            _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            _grid.HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(228, 228, 228));
            _grid.Margin = new Thickness(0, 8, 0, 0);

            // Each column's SortMemberPath is a property name that SortList's switch turns into a
            // sort key.
            _grid.Columns.Add(TickColumn());
            _grid.Columns.Add(TextColumn("Sheet Number", nameof(ExportItem.SheetNumber), 100));
            _grid.Columns.Add(TextColumn("Sheet Name", nameof(ExportItem.SheetName), 260));
            _grid.Columns.Add(TextColumn("Revision", nameof(ExportItem.Revision), 70));
            _grid.Columns.Add(TextColumn("Size", nameof(ExportItem.Size), 80));
            _grid.Columns.Add(TextColumn("Custom Name", nameof(ExportItem.CustomName), 1, star: true));
            // SortList replaces the grid's own sorting with a reorder of _items.
            _grid.Sorting += SortList;
            _grid.PreviewKeyDown += (s, e) =>
            {
                // Space ticks or unticks every selected row together: if any of them is unticked,
                // all become ticked; otherwise all become unticked. With A ticked and B unticked
                // selected, both end up ticked, and pressing Space again unticks both.
                if (e.Key != Key.Space || _grid.SelectedItems.Count == 0) return;
                bool tick = _grid.SelectedItems.Cast<ExportItem>().Any(i => !i.IsChecked);
                // Loops over a snapshot of the selection taken before any tick changes.
                foreach (ExportItem item in _grid.SelectedItems.Cast<ExportItem>().ToList())
                    item.IsChecked = tick;
                // Marked handled, so the key isn't also passed on to the grid or the focused check
                // box.
                e.Handled = true;
            };

            var ticking = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Tick all shown ticks only the rows the current filter shows, while Untick all clears
            // hidden rows too.
            ticking.Children.Add(SmallButton("Tick all shown", (s, e) => { foreach (ExportItem i in Shown()) i.IsChecked = true; }));
            ticking.Children.Add(SmallButton("Untick all", (s, e) => { foreach (ExportItem i in _items) i.IsChecked = false; }));
            // These move rows in _items, not in the export order lists, which keep their own order
            // until they are reset.
            ticking.Children.Add(SmallButton("Move up", (s, e) => MoveSelected(-1)));
            ticking.Children.Add(SmallButton("Move down", (s, e) => MoveSelected(1)));
            ticking.Children.Add(_count);
            ticking.Children.Add(new TextBlock { Text = "Click a column title to sort. Set the export order of each format on the Export tab.",
                Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });

            var upper = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(ticking, Dock.Bottom);
            upper.Children.Add(top);
            upper.Children.Add(ticking);
            upper.Children.Add(_grid);

            var panel = new Grid { Margin = new Thickness(10) };
            // The list takes the space that is left, while the name builder below keeps its own
            // height.
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(upper, 0);
            panel.Children.Add(upper);
            var nameBox = NamePartsBox();
            Grid.SetRow(nameBox, 1);
            panel.Children.Add(nameBox);
            return panel;
        }

        // Builds and wires up the custom name builder.
        private GroupBox NamePartsBox()
        {
            // The grid's cells edit NamePartRow objects directly, and the handler hooked in the
            // constructor rebuilds the names on each property change.
            _partsGrid.ItemsSource = _parts;
            _partsGrid.AutoGenerateColumns = false;
            _partsGrid.CanUserAddRows = false;
            _partsGrid.CanUserDeleteRows = false;
            _partsGrid.CanUserSortColumns = false;
            _partsGrid.CanUserReorderColumns = false;
            _partsGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
            _partsGrid.SelectionMode = DataGridSelectionMode.Single;
            _partsGrid.Height = 130;

            // The combo lists the project's parameter names. ApplySettings adds names from loaded
            // settings that the project lacks, so such rows still show their choice.
            // PropertyChanged pushes the choice at once, rather than when the row is committed.
            _partsGrid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Parameter Name", Width = 220, ItemsSource = _parameterNames,
                SelectedItemBinding = new Binding("Parameter") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
            });
            _partsGrid.Columns.Add(EditColumn("Prefix", nameof(NamePartRow.Prefix), 90));
            // RefreshSamples fills Sample, so this column is read-only.
            _partsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Sample Value", Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true,
                Binding = new Binding("Sample"),
                ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, Brushes.DimGray) } }
            });
            _partsGrid.Columns.Add(EditColumn("Suffix", nameof(NamePartRow.Suffix), 90));
            _partsGrid.Columns.Add(EditColumn("Separator", nameof(NamePartRow.Separator), 90));

            var buttons = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            buttons.Children.Add(SmallButton("Add part", (s, e) =>
            {
                // A new row starts on the first known parameter, or on Sheet Name if the list is
                // empty. It is selected so that Remove and the move buttons act on it.
                _parts.Add(new NamePartRow { Parameter = _parameterNames.FirstOrDefault() ?? "Sheet Name" });
                _partsGrid.SelectedIndex = _parts.Count - 1;
            }, stacked: true));
            buttons.Children.Add(SmallButton("Remove", (s, e) =>
            {
                // Removing the row raises CollectionChanged, which unhooks it and rebuilds the
                // names.
                if (_partsGrid.SelectedItem is NamePartRow row) _parts.Remove(row);
            }, stacked: true));
            buttons.Children.Add(SmallButton("Move up", (s, e) => MovePart(-1), stacked: true));
            buttons.Children.Add(SmallButton("Move down", (s, e) => MovePart(1), stacked: true));

            var body = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            body.Children.Add(buttons);
            body.Children.Add(_partsGrid);

            var panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(Note("Each part adds a parameter's value, with its prefix and suffix. The separator goes between it and the next part. Parts with no value are left out. For a view, Sheet Name is the view's name. Spaces count, so type \" - \" for a dash with spaces."));
            panel.Children.Add(body);
            panel.Children.Add(_example);
            return new GroupBox { Header = "Custom Name", Margin = new Thickness(0, 10, 0, 0), Content = panel };
        }

        // Whether the item passes the type, set and search filters.
        private bool IsShown(ExportItem item)
        {
            // The type filter: Views hides sheets and Sheets hides views, while All and Set let
            // both through.
            if (_showViews.IsChecked == true && item.IsSheet) return false;
            if (_showSheets.IsChecked == true && !item.IsSheet) return false;
            // With Set checked, an item shows only if the selected set lists its Id; with no set
            // selected, nothing shows.
            if (_showSet.IsChecked == true
                && (!(_set.SelectedItem is ExportSet set) || !set.Members.Contains(item.Id)))
                return false;

            // The search is trimmed and matched as a case-insensitive substring of the sheet
            // number, sheet name or custom name, ignoring null fields. For example, "a10" finds
            // "A101". A blank search shows everything the other filters allow.
            string search = _search.Text?.Trim();
            if (string.IsNullOrEmpty(search)) return true;
            return new[] { item.SheetNumber, item.SheetName, item.CustomName }
                .Any(t => t != null && t.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        // The filtered, selectable items.
        private IEnumerable<ExportItem> Shown()
        {
            // Enumerates the view, so the result is both filtered and in the view's current order.
            return _view.Cast<ExportItem>();
        }

        // Choosing a set ticks exactly its sheets and views.
        private void ShowSetChanged()
        {
            // Checking Set, or picking another set while Set is checked, overwrites every item's
            // tick, including hidden items, so the ticked items become exactly the set's members.
            // The other radio buttons only re-filter and leave the ticks as they are.
            if (_showSet.IsChecked == true && _set.SelectedItem is ExportSet set)
                foreach (ExportItem item in _items)
                    item.IsChecked = set.Members.Contains(item.Id);
            // The filter isn't re-evaluated by itself, so it has to be refreshed after any change
            // of radio button or set.
            _view.Refresh();
        }

        private void Ticked()
        {
            // With 3 of 120 ticked, the counter reads "3 of 120 ticked"; N0 adds digit grouping
            // for large counts.
            int ticked = _items.Count(i => i.IsChecked);
            _count.Text = $"{ticked:N0} of {_items.Count:N0} ticked";
            // The sample is the first ticked item, so any tick can change it.
            RefreshSamples();
            SyncOrder();
        }

        // The export order tab's lists follow the ticks: newly ticked items go on the end, in the
        // order they're ticked, and unticked ones drop out. The order they have survives a change
        // of tabs, search or set.
        private void SyncOrder()
        {
            // The ticked items, in _items order; this order decides how items appended in one go
            // are ordered.
            var ticked = _items.Where(i => i.IsChecked).ToList();
            SyncList(_pdfOrder, ticked);
            // Items with a DWG skip reason are kept out of the DWG list only; they still go into
            // the PDF list.
            SyncList(_dwgOrder, ticked.Where(i => SheetExporter.DwgSkipReason(i) == null).ToList());
            UpdateOrderNotes();
        }

        private static void SyncList(ObservableCollection<ExportItem> list, List<ExportItem> wanted)
        {
            // Two passes keep the user's order. The first drops entries that are no longer wanted,
            // walking backwards so that removals don't shift indexes still to be visited. The
            // second appends wanted items that aren't present yet, in the order given. With the
            // list A, B, C and wanted C, D, A, the result is A, C, D.
            var wantedSet = new HashSet<ExportItem>(wanted);
            for (int i = list.Count - 1; i >= 0; i--)
                if (!wantedSet.Contains(list[i])) list.RemoveAt(i);
            var have = new HashSet<ExportItem>(list);
            foreach (ExportItem item in wanted)
                if (!have.Contains(item)) list.Add(item);
        }

        private void ResetOrder()
        {
            // Clearing both lists makes SyncOrder rebuild them from scratch, in the Selection
            // tab's current order.
            _pdfOrder.Clear();
            _dwgOrder.Clear();
            SyncOrder();
        }

        // Says how many are in each list, and why some can't go to DWG.
        private void UpdateOrderNotes()
        {
            if (_pdfOrderBox == null) return;            // Built later, on the Export tab.
            bool pdf = _pdf.IsChecked == true;
            bool dwg = _dwg.IsChecked == true;

            // The headers show each list's size, and each box is disabled while its format isn't
            // ticked.
            _pdfOrderBox.Header = $"PDF ({_pdfOrder.Count:N0})";
            _dwgOrderBox.Header = $"DWG ({_dwgOrder.Count:N0})";
            _pdfOrderBox.IsEnabled = pdf;
            _dwgOrderBox.IsEnabled = dwg;
            // The PDF note depends on whether PDF is ticked and whether the pages go into one
            // combined file.
            _pdfOrderNote.Text = !pdf ? "PDF isn't ticked on the Format tab."
                : _combine.IsChecked == true ? "One combined file, with its pages in this order."
                : "One file each, made in this order.";
            // Counts the ticked items that the DWG list leaves out. With 2 such items, the note
            // adds that 2 can't go to DWG.
            int skipped = _items.Count(i => i.IsChecked && SheetExporter.DwgSkipReason(i) != null);
            _dwgOrderNote.Text = !dwg ? "CAD (DWG) isn't ticked on the Format tab."
                : "One file each, made in this order." +
                  (skipped > 0 ? $" {skipped:N0} ticked schedule(s) or other view(s) can't go to DWG and aren't listed." : "");
        }

        // A list in the order an export writes them, one per line with its detail.
        private static ListBox OrderList()
        {
            // The item template is built in code: CustomName, then Detail in grey, side by side on
            // one line.
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding(nameof(ExportItem.CustomName)));
            var detail = new FrameworkElementFactory(typeof(TextBlock));
            detail.SetBinding(TextBlock.TextProperty, new Binding(nameof(ExportItem.Detail)));
            detail.SetValue(TextBlock.ForegroundProperty, Brushes.DimGray);
            detail.SetValue(MarginProperty, new Thickness(10, 0, 0, 0));
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.AppendChild(name);
            row.AppendChild(detail);

            // Extended selection lets several entries be moved at once by MoveInList and
            // MoveToEnd.
            return new ListBox
            {
                SelectionMode = SelectionMode.Extended,
                ItemTemplate = new DataTemplate { VisualTree = row },
                MinHeight = 80
            };
        }

        // Moves the selected entries by one. Entries that move together stay as a group, and
        // moving up always starts from the first selected entry and moving down from the last, so
        // nothing jumps over another selected entry.
        private static void MoveInList(ListBox box, ObservableCollection<ExportItem> list, int step)
        {
            // Entries are tracked by item rather than by index, because indexes change as the
            // entries move.
            var wanted = new HashSet<ExportItem>(box.SelectedItems.Cast<ExportItem>());
            if (wanted.Count == 0) return;
            // Moving up walks from the top and moving down from the bottom, and an entry only
            // swaps with an unselected neighbour. With A, B, C, D and B, C selected, moving up
            // shifts B and then C, giving B, C, A, D. With A and B selected, moving up changes
            // nothing: A is already at the top and B's neighbour is selected, so the group stays
            // intact.
            foreach (int i in step < 0 ? Enumerable.Range(0, list.Count) : Enumerable.Range(0, list.Count).Reverse().ToList())
            {
                int to = i + step;
                if (wanted.Contains(list[i]) && to >= 0 && to < list.Count && !wanted.Contains(list[to]))
                    list.Move(i, to);
            }
            // Scrolls to the leading entry of the moved group.
            box.ScrollIntoView(step < 0 ? list.First(wanted.Contains) : list.Last(wanted.Contains));
        }

        // Moves the selected entries to one end, keeping their order.
        private static void MoveToEnd(ListBox box, ObservableCollection<ExportItem> list, bool top)
        {
            // Takes the selected entries in list order, not in the order they were selected, so
            // their relative order is kept.
            var wanted = list.Where(box.SelectedItems.Contains).ToList();
            if (wanted.Count == 0) return;
            // Moving to the top puts each entry into the next slot from the top. With A, B, C, D,
            // E and B, D selected, B goes to 0 and D to 1, giving B, D, A, C, E. Moving to the
            // bottom fills from the last slot backwards, giving A, C, E, B, D.
            if (top)
                for (int i = 0; i < wanted.Count; i++)
                    list.Move(list.IndexOf(wanted[i]), i);
            else
                for (int i = wanted.Count - 1; i >= 0; i--)
                    list.Move(list.IndexOf(wanted[i]), list.Count - wanted.Count + i);
            box.ScrollIntoView(wanted[0]);
        }

        private GroupBox OrderBox(ListBox box, ObservableCollection<ExportItem> list, TextBlock note)
        {
            // The list box binds to the order collection directly, so moves show at once. The
            // buttons close over this box and this list.
            box.ItemsSource = list;
            var buttons = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            buttons.Children.Add(SmallButton("To top", (s, e) => MoveToEnd(box, list, true), stacked: true));
            buttons.Children.Add(SmallButton("Move up", (s, e) => MoveInList(box, list, -1), stacked: true));
            buttons.Children.Add(SmallButton("Move down", (s, e) => MoveInList(box, list, 1), stacked: true));
            buttons.Children.Add(SmallButton("To bottom", (s, e) => MoveToEnd(box, list, false), stacked: true));

            var body = new DockPanel { Margin = new Thickness(4) };
            DockPanel.SetDock(note, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Right);
            body.Children.Add(note);
            body.Children.Add(buttons);
            body.Children.Add(box);
            return new GroupBox { Content = body };
        }

        // Sorting keeps whatever ticks, search and set filter apply.
        private void SortList(object sender, DataGridSortingEventArgs e)
        {
            // Marked handled, so the grid doesn't apply its own sort to the view. Instead, _items
            // itself is reordered, so the new order is also what Reset and newly ticked items
            // follow.
            e.Handled = true;
            DataGridColumn column = e.Column;
            // A second click on the same column while it is ascending switches to descending. Any
            // other click, including a third click on the same column, sorts ascending.
            _sortAscending = !(ReferenceEquals(column, _sortedBy) && _sortAscending);
            _sortedBy = column;

            // The tick column sorts by "0" for ticked and "1" for unticked, so ascending puts the
            // ticked rows first. Sheet Name, and any path not listed, fall back to SheetName.
            Func<ExportItem, string> key = column.SortMemberPath switch
            {
                nameof(ExportItem.IsChecked) => i => i.IsChecked ? "0" : "1",
                nameof(ExportItem.SheetNumber) => i => i.SheetNumber,
                nameof(ExportItem.Revision) => i => i.Revision,
                nameof(ExportItem.Size) => i => i.Size,
                nameof(ExportItem.CustomName) => i => i.CustomName,
                _ => i => i.SheetName
            };
            // Sorts all items, including hidden ones, comparing the keys with
            // NaturalComparer.Instance.
            var ordered = _sortAscending ? _items.OrderBy(key, NaturalComparer.Instance).ToList()
                                         : _items.OrderByDescending(key, NaturalComparer.Instance).ToList();
            // Moving each item into slot i in turn keeps the same collection, so the view and the
            // grid binding stay intact. The slots before i are already filled, so the item for
            // slot i is always at or after it.
            for (int i = 0; i < ordered.Count; i++) _items.Move(_items.IndexOf(ordered[i]), i);

            // The grid's own sort is bypassed, so the sort arrows have to be set by hand.
            foreach (DataGridColumn c in _grid.Columns) c.SortDirection = null;
            column.SortDirection = _sortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
        }

        private void MoveSelected(int step)
        {
            // Moves rows only among those the filter shows, in the same way MoveInList moves
            // entries among list entries.
            var selected = new HashSet<ExportItem>(_grid.SelectedItems.Cast<ExportItem>());
            if (selected.Count == 0) return;
            // A copy of the shown order, updated as rows swap so that later steps see the new
            // positions.
            var shown = Shown().ToList();
            foreach (int i in step < 0 ? Enumerable.Range(0, shown.Count) : Enumerable.Range(0, shown.Count).Reverse().ToList())
            {
                int to = i + step;
                if (selected.Contains(shown[i]) && to >= 0 && to < shown.Count && !selected.Contains(shown[to]))
                {
                    // Moves the row to its shown neighbour's index in _items. With _items A, h1,
                    // h2, B, where only A and B are shown, moving B up puts B at A's index, giving
                    // B, A, h1, h2.
                    _items.Move(_items.IndexOf(shown[i]), _items.IndexOf(shown[to]));
                    (shown[i], shown[to]) = (shown[to], shown[i]);
                }
            }
            // The list is no longer in sorted order, so the arrows and the remembered column are
            // cleared.
            foreach (DataGridColumn c in _grid.Columns) c.SortDirection = null;
            _sortedBy = null;
            _grid.ScrollIntoView(selected.First());
        }

        private void MovePart(int step)
        {
            if (!(_partsGrid.SelectedItem is NamePartRow row)) return;
            // A move past either end is ignored.
            int from = _parts.IndexOf(row), to = from + step;
            if (to < 0 || to >= _parts.Count) return;
            _parts.Move(from, to);
            _partsGrid.SelectedItem = row;          // Moving a row changes this, so keep it.
            RefreshNames();
        }

        /// <summary>
        /// Runs on each property change of any hooked row. RefreshNames sets each row's Sample,
        /// which raises this event again, so Sample changes are ignored to avoid endless recursion.
        /// </summary>
        private void PartChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NamePartRow.Sample)) RefreshNames();   // Sample is set below.
        }

        // The parts that will be used: ones naming an actual parameter.
        private List<NamePart> Parts()
        {
            // Rows with a blank parameter are left out, so a row that has no parameter yet changes
            // no name.
            return _parts.Select(r => r.ToPart()).Where(p => !string.IsNullOrWhiteSpace(p.Parameter)).ToList();
        }

        // Applies the current name to every item, wherever it's generated.
        private void RefreshNames()
        {
            // Builds the part list once, then asks the exporter for every item's name, including
            // hidden and unticked items. The grid's Custom Name column and both order lists bind
            // to CustomName.
            var parts = Parts();
            foreach (ExportItem item in _items)
                item.CustomName = _exporter.NameFor(item, parts);
            RefreshSamples();
        }

        // Each row's value on the first ticked sheet or view, so the effect is clear.
        private void RefreshSamples()
        {
            // Uses the first ticked item, or the first item when none is ticked; with no items at
            // all, nothing is updated.
            ExportItem sample = _items.FirstOrDefault(i => i.IsChecked) ?? _items.FirstOrDefault();
            if (sample == null) return;
            foreach (NamePartRow row in _parts)
                row.Sample = string.IsNullOrEmpty(row.Parameter) ? "" : _exporter.ValueOf(sample, row.Parameter);
            // A view is named by its SheetName and a sheet by its number, so a sheet gives text
            // such as "Example, for sheet A101:" followed by its custom name.
            _example.Text = "Example, for " + (sample.IsSheet ? "sheet " + sample.SheetNumber : "view " + sample.SheetName) + ":  " + sample.CustomName;
        }

        // The second tab: which formats to export, and the options for each, side by side.
        private UIElement FormatTab()
        {
            // Both ticking and unticking either format re-evaluate which option groups can be
            // used.
            _pdf.Checked += (s, e) => UpdateFormatChoices();
            _pdf.Unchecked += (s, e) => UpdateFormatChoices();
            _dwg.Checked += (s, e) => UpdateFormatChoices();
            _dwg.Unchecked += (s, e) => UpdateFormatChoices();
            // The combined name can be edited only when combining, and the order notes describe
            // the chosen file layout.
            _combine.Checked += (s, e) => { _combinedName.IsEnabled = true; UpdateOrderNotes(); };
            _separate.Checked += (s, e) => { _combinedName.IsEnabled = false; UpdateOrderNotes(); };
            // These handlers only run on a change. After selecting the loaded values,
            // ApplySettings sets the same enabled states directly.
            _zoom.SelectionChanged += (s, e) => _zoomPercent.IsEnabled = Value(_zoom) == "Zoom";
            _processing.SelectionChanged += (s, e) =>
            {
                // Raster quality applies only to raster output, and hiding overlapped lines only
                // to vector output.
                bool raster = Value(_processing) == "Raster";
                _rasterQuality.IsEnabled = raster;
                _mask.IsEnabled = Value(_processing) == "Vector";
            };

            // The empty value stands for no setup. Value returns "" for it, and only then can the
            // plain DWG options be used.
            _setup.Items.Add(new Choice("", "None: use the options below"));
            foreach (string name in _dwgSetups) _setup.Items.Add(new Choice(name, name));
            _setup.SelectionChanged += (s, e) => _plainDwg.IsEnabled = Value(_setup) == "";

            var combineLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            combineLine.Children.Add(new TextBlock { Text = "Export as:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            combineLine.Children.Add(_pdf);
            combineLine.Children.Add(_dwg);
            combineLine.Children.Add(new TextBlock { Text = "Tick both to export both.", Foreground = Brushes.DimGray, Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

            // The PDF options.
            var pdfStack = new StackPanel { Margin = new Thickness(6) };
            pdfStack.Children.Add(Heading("Files"));
            pdfStack.Children.Add(_separate);
            pdfStack.Children.Add(_combine);
            pdfStack.Children.Add(_combinedName);
            pdfStack.Children.Add(Note("{project} and {date} in the name are filled in when exporting. The pages follow the PDF order on the Export tab.", left: 20));
            pdfStack.Children.Add(Heading("Page"));
            pdfStack.Children.Add(Row("Placement", _placement));
            var zoomRow = new StackPanel { Orientation = Orientation.Horizontal };
            zoomRow.Children.Add(_zoom);
            zoomRow.Children.Add(_zoomPercent);
            zoomRow.Children.Add(new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
            pdfStack.Children.Add(Row("Zoom", zoomRow));
            pdfStack.Children.Add(Heading("Appearance"));
            pdfStack.Children.Add(Row("Processing", _processing));
            pdfStack.Children.Add(Row("Raster quality", _rasterQuality));
            pdfStack.Children.Add(Row("Resolution", _resolution));
            pdfStack.Children.Add(Row("Colours", _colors));
            pdfStack.Children.Add(Heading("Options"));
            foreach (CheckBox c in new[] { _hidePlanes, _hideTags, _hideScope, _hideCrop, _halftone, _blueLinks, _mask })
            { c.Margin = new Thickness(0, 4, 0, 0); pdfStack.Children.Add(c); }
            pdfStack.Children.Add(Note("Paper size and orientation are on the Export tab."));
            // The PDF box is the left half; Grid.SetColumn puts the DWG box in the second of two
            // equal columns.
            _pdfBox = new GroupBox { Header = "PDF", Content = pdfStack, Margin = new Thickness(0, 0, 6, 0) };

            // The DWG options.
            var dwgStack = new StackPanel { Margin = new Thickness(6) };
            dwgStack.Children.Add(Row("Export setup", _setup));
            dwgStack.Children.Add(Note("A setup saved in this project (File > Export > CAD Formats > DWG) brings its own layers, line types and units. Choose None to use the options below."));
            _plainDwg.Children.Add(Row("AutoCAD version", _version));
            _plainDwg.Children.Add(Row("Units", _units));
            _plainDwg.Children.Add(Row("Coordinates", _coordinates));
            _plainDwg.Children.Add(Row("Views on sheets", _xrefs));
            _plainDwg.Children.Add(Row("Colours", _dwgColors));
            _plainDwg.Children.Add(Row("3D solids", _solids));
            _plainDwg.Children.Add(Row("Layer names", _layers));
            foreach (CheckBox c in new[] { _dwgHideScope, _dwgHidePlanes, _dwgHideTags })
            { c.Margin = new Thickness(0, 6, 0, 0); _plainDwg.Children.Add(c); }
            dwgStack.Children.Add(_plainDwg);
            dwgStack.Children.Add(Note("Schedules and other views that aren't drawings can't be exported to DWG. They're skipped and listed afterwards."));
            _dwgBox = new GroupBox { Header = "CAD (DWG)", Content = dwgStack, Margin = new Thickness(6, 0, 0, 0) };

            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition());
            columns.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(_dwgBox, 1);
            columns.Children.Add(_pdfBox);
            columns.Children.Add(_dwgBox);

            var page = new StackPanel { Margin = new Thickness(10) };
            page.Children.Add(combineLine);
            page.Children.Add(columns);
            // The page scrolls, because the two option groups can be taller than the window.
            return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        // Only the ticked formats' options are available.
        private void UpdateFormatChoices()
        {
            if (_pdfBox == null) return;        // Not built yet.
            _pdfBox.IsEnabled = _pdf.IsChecked == true;
            _dwgBox.IsEnabled = _dwg.IsChecked == true;
            // Separate format folders only matter when both formats are exported, so the box is
            // usable only then.
            _separateFolders.IsEnabled = _pdf.IsChecked == true && _dwg.IsChecked == true;
            // The order boxes' headers and notes depend on the same format ticks.
            UpdateOrderNotes();
        }

        // The third tab: the folder, the paper, the export itself and the export order.
        private UIElement ExportTab()
        {
            var browse = new Button { Content = "Browse...", Width = 86, Height = 24, Margin = new Thickness(6, 0, 0, 0) };
            browse.Click += (s, e) =>
            {
                // The picker starts from the typed folder. A null result means it was cancelled,
                // and the text is kept.
                string folder = FolderPicker.Pick(this, "Choose the folder to export to", _folder.Text.Trim());
                if (folder != null) _folder.Text = folder;
            };
            var folderLine = new DockPanel();
            DockPanel.SetDock(browse, Dock.Right);
            folderLine.Children.Add(browse);
            folderLine.Children.Add(_folder);

            var folderBox = new StackPanel();
            folderBox.Children.Add(Heading("Folder", top: 0));
            folderBox.Children.Add(folderLine);
            folderBox.Children.Add(_separateFolders);
            folderBox.Children.Add(_overwrite);
            folderBox.Children.Add(Heading("Paper"));
            folderBox.Children.Add(Row("Paper size", _paperSize));
            folderBox.Children.Add(Row("Orientation", _orientation));
            folderBox.Children.Add(Note("These apply to PDF files. DWG files have no paper."));
            _exportOptions = folderBox;

            _export.Click += (s, e) => RunExport();
            // Only sets a flag: the exporter stops when the progress callback next returns false.
            // The button is disabled, so it can't be pressed twice.
            _stop.Click += (s, e) => { _stopRequested = true; _stop.IsEnabled = false; _report.Text = "Stopping after the current file..."; };
            // Opens the last result's folder through the shell, which needs UseShellExecute on
            // .NET; nothing happens if the folder no longer exists.
            _openFolder.Click += (s, e) => { if (Directory.Exists(_lastFolder)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _lastFolder, UseShellExecute = true }); };

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
            actions.Children.Add(_export);
            actions.Children.Add(_stop);

            var progress = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(_percent, Dock.Right);
            progress.Children.Add(_percent);
            progress.Children.Add(_progress);

            var left = new StackPanel();
            left.Children.Add(folderBox);
            left.Children.Add(actions);
            left.Children.Add(progress);

            var body = new DockPanel();
            DockPanel.SetDock(left, Dock.Top);
            // The report fills the rest of the column, with Open folder docked below it.
            DockPanel.SetDock(_openFolder, Dock.Bottom);
            body.Children.Add(left);
            body.Children.Add(_openFolder);
            body.Children.Add(_report);

            // The export order, beside the options: which is exported first for each format.
            // The lists follow the ticks.
            _pdfOrderBox = OrderBox(_pdfList, _pdfOrder, _pdfOrderNote);
            _dwgOrderBox = OrderBox(_dwgList, _dwgOrder, _dwgOrderNote);
            // Reset rebuilds both lists in the Selection tab's current order, discarding any
            // manual moves.
            var reset = SmallButton("Reset to the Selection tab's order", (s, e) => ResetOrder());
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            reset.Margin = new Thickness(0, 6, 0, 0);
            var orderStack = new StackPanel();
            orderStack.Children.Add(Heading("Export order", top: 0));
            orderStack.Children.Add(Note("The ticked sheets and views, by format. Select one or more and move them. Newly ticked ones go at the end."));
            // A heading row, then the PDF and DWG boxes sharing the remaining height equally, then
            // the reset button.
            var orderColumn = new Grid();
            orderColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            orderColumn.RowDefinitions.Add(new RowDefinition());
            orderColumn.RowDefinitions.Add(new RowDefinition());
            orderColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _dwgOrderBox.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetRow(_pdfOrderBox, 1);
            Grid.SetRow(_dwgOrderBox, 2);
            Grid.SetRow(reset, 3);
            orderColumn.Children.Add(orderStack);
            orderColumn.Children.Add(_pdfOrderBox);
            orderColumn.Children.Add(_dwgOrderBox);
            orderColumn.Children.Add(reset);
            _orderPanel = orderColumn;

            var content = new Grid { Margin = new Thickness(10) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The order column is slightly wider than the options column.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            body.Margin = new Thickness(0, 0, 14, 0);
            Grid.SetColumn(orderColumn, 1);
            content.Children.Add(body);
            content.Children.Add(orderColumn);
            return content;
        }

        private void RunExport()
        {
            // ReadSettings may already report a problem. Each later check only fills problem while
            // it is still null, so the first problem found is the one shown.
            ExportSettings settings = ReadSettings(out string problem);
            // The ticked items in _items order, used for the empty check and, after the export,
            // for the DWG skip list.
            var items = _items.Where(i => i.IsChecked).ToList();

            // Each format follows its own order list, which is the ticked list when it hasn't
            // been changed.
            var pdfItems = settings.ExportPdf ? _pdfOrder.ToList() : new List<ExportItem>();
            var dwgItems = settings.ExportDwg ? _dwgOrder.ToList() : new List<ExportItem>();

            // The checks run in this order: the settings, nothing ticked, nothing exportable, then
            // no folder. If only DWG is ticked and every ticked item has a DWG skip reason, the
            // DWG list is empty and the second check fires.
            problem ??= items.Count == 0 ? "Tick at least one sheet or view on the Selection tab." : null;
            problem ??= pdfItems.Count + dwgItems.Count == 0
                ? "None of the ticked sheets and views can go to DWG. Tick PDF on the Format tab, or tick drawings rather than schedules." : null;
            problem ??= string.IsNullOrWhiteSpace(settings.Output.Folder) ? "Choose the folder to export to." : null;
            if (problem == null)
            {
                try
                {
                    // The folder is made absolute, so relative text resolves against the process's
                    // current directory, and it is then created if missing; an existing folder is
                    // left as it is. A path the file system rejects becomes a problem message
                    // instead of an exception.
                    settings.Output.Folder = Path.GetFullPath(settings.Output.Folder);
                    Directory.CreateDirectory(settings.Output.Folder);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                                             || ex is ArgumentException || ex is NotSupportedException)
                {
                    problem = "The folder can't be used: " + ex.Message;
                }
            }
            if (problem != null)
            {
                // A problem is shown in red in the report, and nothing is exported.
                _report.Text = problem;
                _report.Foreground = Brushes.Firebrick;
                return;
            }
            // Only settings that passed every check are remembered here.
            SaveLastUsed(settings);

            _report.Foreground = Brushes.Black;
            _report.Text = "Exporting...";
            _openFolder.Visibility = Visibility.Collapsed;
            // Locks the other tabs and the options, because the export then runs synchronously on
            // this same thread.
            SetRunning(true);

            ExportResult result;
            try
            {
                // Each format gets its own order list. The callback receives the done and total
                // counts: 3 of 12 gives 25%, and a total of 0 shows 100%.
                result = _exporter.Export(pdfItems, dwgItems, settings, (done, all) =>
                {
                    double percent = all == 0 ? 100 : 100.0 * done / all;
                    _progress.Value = percent;
                    _percent.Text = percent.ToString("0") + "%";
                    // Once Stop has been pressed, its stopping message is left in place.
                    if (!_stopRequested) _report.Text = $"Exported {done:N0} of {all:N0}...";
                    // The export blocks the UI thread, so this empty call at Background priority
                    // lets pending rendering and input run. That is how the progress bar repaints,
                    // and how a Stop click or a close request can set _stopRequested.
                    Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                    // Returning false asks the exporter to stop.
                    return !_stopRequested;
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The folder can vanish or become unwritable after the export has started.
                result = new ExportResult { Folder = settings.Output.Folder };
                // The result keeps the folder, so the summary and Open folder still work, and the
                // error appears under Not made.
                result.Failed.Add("The folder couldn't be written to: " + ex.Message);
            }
            finally
            {
                // Runs even if the export throws, so the window is never left locked; it also
                // clears the stop flag.
                SetRunning(false);
            }

            // The ticked items that DWG can't hold are listed as skipped.
            if (settings.ExportDwg)
                result.Skipped.AddRange(items.Select(SheetExporter.DwgSkipReason).Where(reason => reason != null));

            // Whenever RunExport gets this far, Open folder appears, whether the run finished,
            // stopped or hit a write error.
            _lastFolder = result.Folder;
            _report.Text = Summary(result);
            _openFolder.Visibility = Visibility.Visible;
        }

        private void SetRunning(bool running)
        {
            // Called with true before the export and with false after it.
            _running = running;
            _stopRequested = false;
            _stop.IsEnabled = running;
            _export.IsEnabled = !running;
            _exportOptions.IsEnabled = !running;
            _orderPanel.IsEnabled = !running;
            _bottomButtons.IsEnabled = !running;
            // Disables only the first two tabs. The Export tab stays reachable, so Stop and the
            // progress remain visible.
            foreach (TabItem tab in _tabs.Items.Cast<TabItem>().Take(2)) tab.IsEnabled = !running;
            // The progress is reset at the start of a run and left at its last value afterwards.
            if (running) { _progress.Value = 0; _percent.Text = "0%"; }
        }

        private static string Summary(ExportResult result)
        {
            var lines = new List<string>();
            // A stopped run reports how many files were made before stopping; a finished run names
            // the folder instead.
            lines.Add(result.Cancelled
                ? $"Stopped. {result.Made.Count:N0} file(s) were made before stopping."
                : $"Done. {result.Made.Count:N0} file(s) made in {result.Folder}");
            // At most 30 file names are listed: with 45 files, 30 names are shown, then "and 15
            // more". Skipped and failed entries are listed in full.
            foreach (string file in result.Made.Take(30)) lines.Add("  " + Path.GetFileName(file));
            if (result.Made.Count > 30) lines.Add($"  and {result.Made.Count - 30:N0} more");
            if (result.Skipped.Count > 0)
            {
                lines.Add("");
                lines.Add($"Skipped ({result.Skipped.Count:N0}):");
                lines.AddRange(result.Skipped.Select(s => "  " + s));
            }
            if (result.Failed.Count > 0)
            {
                lines.Add("");
                lines.Add($"Not made ({result.Failed.Count:N0}):");
                lines.AddRange(result.Failed.Select(s => "  " + s));
            }
            return string.Join(Environment.NewLine, lines);
        }

        // Closing during an export stops it instead; otherwise the options are remembered.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // During an export, a close request only sets the stop flag and is cancelled. The
            // window stays open until the export returns and the user closes it again.
            if (_running)
            {
                _stopRequested = true;
                e.Cancel = true;
                return;
            }
            // Otherwise the current options are remembered even if they have a problem; an invalid
            // zoom is saved as 100.
            SaveLastUsed(ReadSettings(out _));
        }

        // The options as the controls show them.
        private ExportSettings ReadSettings(out string problem)
        {
            // Always returns a complete settings object, and reports at most one problem: the
            // first of zoom, format and combined name.
            problem = null;
            int percent = 100;
            // The zoom is checked only when Zoom is chosen. The text is trimmed and any trailing %
            // dropped, then parsed as a whole number in the user's culture. "150%" gives 150,
            // while "5", "2000" or "abc" give a problem and the default of 100.
            if (Value(_zoom) == "Zoom" && (!int.TryParse(_zoomPercent.Text.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out percent) || percent < 10 || percent > 1000))
            {
                problem = "Type the PDF zoom as a whole number from 10 to 1000, on the Format tab.";
                percent = 100;
            }
            // Having neither format ticked becomes the problem only if no earlier one was found.
            if (_pdf.IsChecked != true && _dwg.IsChecked != true)
                problem = problem ?? "Tick PDF, CAD (DWG) or both on the Format tab.";
            // A combined PDF needs a name, but only when PDF is ticked.
            if (_pdf.IsChecked == true && _combine.IsChecked == true && string.IsNullOrWhiteSpace(_combinedName.Text))
                problem = problem ?? "Type a name for the combined PDF on the Format tab.";

            // Combo choices are stored as their Value strings and two-way choices as booleans,
            // matching what ApplySettings selects when it reads them back.
            return new ExportSettings
            {
                ExportPdf = _pdf.IsChecked == true,
                ExportDwg = _dwg.IsChecked == true,
                NameParts = Parts(),
                Pdf = new PdfExportSettings
                {
                    Combine = _combine.IsChecked == true,
                    CombinedName = _combinedName.Text.Trim(),
                    Placement = Value(_placement), Zoom = Value(_zoom), ZoomPercent = percent,
                    Raster = Value(_processing) == "Raster", RasterQuality = Value(_rasterQuality),
                    Resolution = int.Parse(Value(_resolution), System.Globalization.CultureInfo.InvariantCulture),
                    Colors = Value(_colors),
                    HideReferencePlanes = _hidePlanes.IsChecked == true,
                    HideUnreferencedViewTags = _hideTags.IsChecked == true,
                    HideScopeBoxes = _hideScope.IsChecked == true,
                    HideCropBoundaries = _hideCrop.IsChecked == true,
                    ReplaceHalftone = _halftone.IsChecked == true,
                    LinksInBlue = _blueLinks.IsChecked == true,
                    MaskCoincidentLines = _mask.IsChecked == true
                },
                Dwg = new DwgExportSettings
                {
                    Setup = Value(_setup),
                    Version = Value(_version), TargetUnit = Value(_units),
                    SharedCoordinates = Value(_coordinates) == "Shared",
                    ViewsAsXrefs = Value(_xrefs) == "Xrefs",
                    Colors = Value(_dwgColors), Solids = Value(_solids), Layers = Value(_layers),
                    HideScopeBoxes = _dwgHideScope.IsChecked == true,
                    HideReferencePlanes = _dwgHidePlanes.IsChecked == true,
                    HideUnreferencedViewTags = _dwgHideTags.IsChecked == true
                },
                Output = new OutputSettings
                {
                    // Trimmed here, so the folder checked, saved and exported to are one and the
                    // same.
                    Folder = _folder.Text.Trim(),
                    SeparateFolders = _separateFolders.IsChecked == true,
                    Overwrite = _overwrite.IsChecked == true,
                    PaperSize = Value(_paperSize), Orientation = Value(_orientation)
                }
            };
        }

        // Shows a set of options, leaving out anything that doesn't belong to this project.
        // Returns a reason to show after loading, or null.
        private string ApplySettings(ExportSettings settings, bool keepFolder = false)
        {
            // The settings go through Tidy first, and the rest of this method reads only what Tidy
            // returns.
            settings = settings.Tidy();
            string note = null;
            // Setting these raises the Checked handlers, which call UpdateFormatChoices. It is
            // called again at the end, once everything else is set.
            _pdf.IsChecked = settings.ExportPdf;
            _dwg.IsChecked = settings.ExportDwg;

            // Each row added raises the collection handler, which hooks the row and rebuilds the
            // names.
            _parts.Clear();
            foreach (NamePart p in settings.NameParts)
            {
                // Parameters this project doesn't list are added to the combo's list, so the row
                // can still show them.
                if (!_parameterNames.Contains(p.Parameter)) _parameterNames.Add(p.Parameter);
                _parts.Add(NamePartRow.From(p));
            }

            PdfExportSettings pdf = settings.Pdf;
            (pdf.Combine ? _combine : _separate).IsChecked = true;
            // Set directly as well, because checking an already-checked radio button raises no
            // Checked event.
            _combinedName.IsEnabled = pdf.Combine;
            _combinedName.Text = pdf.CombinedName;
            // Select falls back to the first choice for a value the combo doesn't have, so an
            // unknown saved value never leaves a combo empty.
            Select(_placement, pdf.Placement);
            Select(_zoom, pdf.Zoom);
            // Shown in the user's culture, matching how ReadSettings parses it.
            _zoomPercent.Text = pdf.ZoomPercent.ToString(System.Globalization.CultureInfo.CurrentCulture);
            Select(_processing, pdf.Raster ? "Raster" : "Vector");
            Select(_rasterQuality, pdf.RasterQuality);
            Select(_resolution, pdf.Resolution.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Select(_colors, pdf.Colors);
            _hidePlanes.IsChecked = pdf.HideReferencePlanes;
            _hideTags.IsChecked = pdf.HideUnreferencedViewTags;
            _hideScope.IsChecked = pdf.HideScopeBoxes;
            _hideCrop.IsChecked = pdf.HideCropBoundaries;
            _halftone.IsChecked = pdf.ReplaceHalftone;
            _blueLinks.IsChecked = pdf.LinksInBlue;
            _mask.IsChecked = pdf.MaskCoincidentLines;

            DwgExportSettings dwg = settings.Dwg;
            // A named setup that this project lacks is replaced by None, and the plain options are
            // used instead. The returned note explains this to the user after a load.
            if (dwg.Setup != "" && !_dwgSetups.Contains(dwg.Setup))
            {
                note = "This project has no DWG export setup named \"" + dwg.Setup +
                    "\", so the DWG options below it are used instead. Make a setup with that name in File > Export > CAD Formats to use it here.";
                dwg.Setup = "";
            }
            Select(_setup, dwg.Setup);
            // Set directly, because the setup combo's handler only runs on a change.
            _plainDwg.IsEnabled = dwg.Setup == "";
            Select(_version, dwg.Version);
            Select(_units, dwg.TargetUnit);
            Select(_coordinates, dwg.SharedCoordinates ? "Shared" : "Internal");
            Select(_xrefs, dwg.ViewsAsXrefs ? "Xrefs" : "Merged");
            Select(_dwgColors, dwg.Colors);
            Select(_solids, dwg.Solids);
            Select(_layers, dwg.Layers);
            _dwgHideScope.IsChecked = dwg.HideScopeBoxes;
            _dwgHidePlanes.IsChecked = dwg.HideReferencePlanes;
            _dwgHideTags.IsChecked = dwg.HideUnreferencedViewTags;

            OutputSettings output = settings.Output;
            // keepFolder is true when loading a settings file, so a shared file never changes the
            // folder. At start, the saved folder is used, or DefaultFolder when it is blank.
            if (!keepFolder) _folder.Text = string.IsNullOrWhiteSpace(output.Folder) ? DefaultFolder() : output.Folder;
            _separateFolders.IsChecked = output.SeparateFolders;
            _overwrite.IsChecked = output.Overwrite;
            Select(_paperSize, output.PaperSize);
            Select(_orientation, output.Orientation);

            // The enabled states are set here directly, because Select may not change the
            // selection, and then no SelectionChanged handler runs.
            _zoomPercent.IsEnabled = pdf.Zoom == "Zoom";
            _rasterQuality.IsEnabled = pdf.Raster;
            _mask.IsEnabled = !pdf.Raster;
            // The names are rebuilt before Ticked, so that the samples and the example use the new
            // parts.
            UpdateFormatChoices();
            RefreshNames();
            Ticked();
            // Null unless something had to be changed to fit this project.
            return note;
        }

        private string DefaultFolder()
        {
            // Under Documents: a Revit exports folder, then the project name passed through
            // ExportNaming.CleanFileName with "Untitled" as its second argument.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                "Revit exports", ExportNaming.CleanFileName(_exporter.ProjectName, "Untitled"));
        }

        // The options are remembered between sessions.
        private static ExportSettings LoadLastUsed()
        {
            // A missing file, or one that fails with an IO, access or InvalidDataException error,
            // gives the default settings. Any other exception still propagates.
            try
            {
                if (File.Exists(LastUsedPath)) return ExportSettings.Load(LastUsedPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException) { }
            return new ExportSettings();
        }

        private static void SaveLastUsed(ExportSettings settings)
        {
            // Write failures are ignored, so remembering the options never blocks an export or
            // closing the window.
            try { ExportSettings.Save(LastUsedPath, settings, true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private void SaveSettingsFile()
        {
            // Problems are ignored here, so incomplete options can still be saved.
            ExportSettings settings = ReadSettings(out _);
            // AddExtension is off, and the extension is added by hand below.
            var dialog = new SaveFileDialog
            {
                Title = "Save export settings",
                Filter = "Gardanor export settings (*.fbexport.json)|*.fbexport.json|JSON (*.json)|*.json",
                FileName = "Export settings.fbexport.json",
                AddExtension = false
            };
            if (dialog.ShowDialog(this) != true) return;
            string path = dialog.FileName;
            // A name that doesn't end in .json gets the full settings extension: "Office" becomes
            // "Office.fbexport.json", while "office.json" is kept as it is.
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) path += ".fbexport.json";
            try
            {
                ExportSettings.Save(path, settings, false);
                MessageBox.Show(this, "Saved to " + path + ".\n\nOpen it with Load settings in any project, or send it to others.", Title);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(this, "The settings couldn't be saved.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadSettingsFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load export settings",
                Filter = "Gardanor export settings (*.fbexport.json)|*.fbexport.json|JSON (*.json)|*.json"
            };
            if (dialog.ShowDialog(this) != true) return;
            ExportSettings settings;
            // If the file can't be read, the current options are left untouched.
            try { settings = ExportSettings.Load(dialog.FileName); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                MessageBox.Show(this, "The settings couldn't be loaded.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The current folder is kept, and the returned note is set only when a DWG setup had
            // to be replaced.
            string note = ApplySettings(settings, keepFolder: true);

            // Parameters the settings name that this project has no values for.
            string missing = string.Join(", ", settings.NameParts.Select(p => p.Parameter)
                .Where(p => p != "Date"
                         && _items.All(i => string.IsNullOrEmpty(_exporter.ValueOf(i, p)))).Distinct());
            // Parts whose parameter has no value on any item are listed, each name once, and Date
            // is never listed. With parts Sheet Number and Zone, where no item has a Zone value,
            // the message names only Zone.
            string message = "Settings loaded from " + Path.GetFileName(dialog.FileName) + ".";
            if (note != null) message += "\n\n" + note;
            if (missing.Length > 0)
                message += "\n\nNo sheet or view in this project has a value for: " + missing + ". Those parts are left out of the names.";
            // A warning icon is used only when a setup had to be replaced.
            MessageBox.Show(this, message, Title, MessageBoxButton.OK,
                            note != null ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // ----- Small builders ------------------------------------------------------------------

        private static ComboBox Combo(params Choice[] choices)
        {
            // Each combo starts on its first choice, so Value returns "" only for a combo built
            // with no choices.
            var combo = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (Choice c in choices) combo.Items.Add(c);
            combo.SelectedIndex = 0;
            return combo;
        }

        private static string Value(ComboBox combo)
        {
            // The Value of the selected Choice, or "" when nothing is selected.
            return (combo.SelectedItem as Choice)?.Value ?? "";
        }

        private static void Select(ComboBox combo, string value)
        {
            // Matches by Value with ordinal equality. An unknown value picks the first choice, or
            // nothing if the combo is empty.
            Choice target = combo.Items.Cast<Choice>().FirstOrDefault(c => c.Value == value);
            combo.SelectedItem = target ?? combo.Items.Cast<Choice>().FirstOrDefault();
        }

        private static Grid Row(string label, UIElement field)
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            // Labels get a fixed 120-unit column, so fields line up across rows.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(field, 1);
            grid.Children.Add(text);
            grid.Children.Add(field);
            return grid;
        }

        private static TextBlock Heading(string text, double top = 12)
        {
            return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, 2) };
        }

        private static TextBlock Note(string text, double left = 0)
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(left, 4, 0, 4) };
        }

        private static Button SmallButton(string text, RoutedEventHandler click, bool stacked = false)
        {
            // Stacked buttons sit in a vertical column with space below; the others sit in a row
            // with space to their right.
            var button = new Button { Content = text, Height = 24, Padding = new Thickness(8, 0, 8, 0),
                Margin = stacked ? new Thickness(0, 0, 0, 4) : new Thickness(0, 0, 6, 0) };
            button.Click += click;
            return button;
        }

        private static DataGridTemplateColumn TickColumn()
        {
            var factory = new FrameworkElementFactory(typeof(CheckBox));
            // Two-way with PropertyChanged, so a click updates IsChecked at once, which runs
            // Ticked through the handler set in the constructor.
            factory.SetBinding(ToggleButton.IsCheckedProperty,
                new Binding(nameof(ExportItem.IsChecked)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // SortMemberPath is IsChecked, so SortList's switch recognises this column.
            return new DataGridTemplateColumn
            {
                Header = "", Width = new DataGridLength(32), SortMemberPath = nameof(ExportItem.IsChecked), CanUserSort = true,
                CellTemplate = new DataTemplate { VisualTree = factory }
            };
        }

        private static DataGridTextColumn TextColumn(string header, string path, double width, bool star = false)
        {
            // Read-only display columns; SortMemberPath is the bound property, so SortList can
            // pick the sort key.
            return new DataGridTextColumn
            {
                Header = header, Binding = new Binding(path), IsReadOnly = true,
                SortMemberPath = path,
                Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width)
            };
        }

        // An editable text column for the custom name parts.
        private static DataGridTextColumn EditColumn(string header, string path, double width)
        {
            // PropertyChanged pushes each keystroke to the row, so the names and the example
            // update as the user types.
            return new DataGridTextColumn
            {
                Header = header, Width = new DataGridLength(width),
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
            };
        }
    }
}
