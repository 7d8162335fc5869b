/*
 * Shows the 2D catalogue as a picker and returns one element with a size through a shared
 * Library2DState. The constructor restores the shelf, style filter and search text from that state
 * with its own handlers muted, then draws once. Any change to the filters runs ShowTiles, which
 * rebuilds the tiles from Visible and reselects the remembered item or the first one shown. Select
 * runs ShowSelected, which runs CheckSize. Place writes Chosen and ChosenSize and closes the
 * dialog with a true result. The thumbnail cache is static, so it outlives the window and is
 * reused the next time the window opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvoBex.Revit
{
    /// <summary>
    /// What the user picked last time, kept so the window opens where it was left.
    /// </summary>
    internal sealed class Library2DState
    {
        /// <summary>Key for a catalogue entry. Shelves share names in different
        /// styles, so the name alone cannot identify an entry.</summary>
        public static string Key(Item2D item) { return item.Shelf + "|" + item.Name + "|" + item.Style; }

        /// <summary>
        /// Starting shelf. If no shelf of the catalogue has this name, the window falls back to its
        /// first shelf.
        /// </summary>
        public string Shelf = "Trees – plan";
        public string StyleFilter = "All styles";
        public string Search = "";
        /// <summary>
        /// Key of the selected element. ShowTiles selects it again if it is among the visible
        /// tiles, otherwise it selects the first tile.
        /// </summary>
        public string SelectedKey;
        /// <summary>
        /// Message from the caller, shown in the problem line when the window opens. CheckSize
        /// leaves it in place, and a confirmed placement clears it.
        /// </summary>
        public string Note;
        /// <summary>The size typed for each element, so a size set once is offered
        /// again when that element is picked.</summary>
        public readonly Dictionary<string, double> Sizes = new Dictionary<string, double>();

        // The two outputs when the window is confirmed.
        public Item2D Chosen;
        /// <summary>
        /// Whole millimetres, because Place rounds the typed value.
        /// </summary>
        public double ChosenSize;
    }

    /// <summary>
    /// The 2D library: a catalogue of drawn elements by shelf and style, from which one
    /// is picked and given a size to place in the view.
    /// </summary>
    internal sealed class Library2DWindow : Window
    {
        // Colours kept as fields, frozen so they can be shared safely across threads.
        static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        static readonly Brush Ink     = Frozen(Color.FromRgb(34, 41, 51));
        static readonly Brush Accent  = Frozen(Color.FromRgb(194, 132, 58));
        static readonly Brush Soft    = Frozen(Color.FromRgb(111, 120, 132));
        static readonly Brush Line    = Frozen(Color.FromRgb(221, 225, 230));
        static readonly Brush Paper   = Frozen(Color.FromRgb(246, 247, 249));
        static readonly Brush Problem = Frozen(Color.FromRgb(180, 35, 24));

        /// <summary>
        /// The first entry means no style filter. Visible compares against it, and the constructor
        /// falls back to it when the remembered filter is not in this list.
        /// </summary>
        static readonly string[] StyleFilters = { "All styles", "Line", "Colour", "Silhouette", "Realistic" };

        // Thumbnails, kept, because clicking a tile redraws the selection and would
        // otherwise render every tile again. Keyed by the item and the size drawn, so
        // the enlarged preview and the small tile do not share a picture.
        static readonly Dictionary<string, BitmapSource> Thumbs = new Dictionary<string, BitmapSource>();

        /// <summary>
        /// Tile picture size in device-independent units. The tile is 18 wider (136) to make room
        /// for its padding and border, and Thumb renders at twice this (236 pixels) so the picture
        /// stays sharp.
        /// </summary>
        const int TileImage = 118;

        readonly Library2DState _state;
        readonly ListBox _shelves;
        readonly ComboBox _style;
        readonly TextBox _search;
        readonly WrapPanel _tiles;
        readonly ScrollViewer _scroll;
        readonly TextBlock _count;

        readonly Image _preview;
        readonly TextBlock _name, _detail;
        readonly TextBlock _sizeLabel;
        readonly TextBox _size;
        readonly TextBlock _sizeHint;
        readonly TextBlock _problem;
        readonly Button _place;

        /// <summary>
        /// Finds a tile by element key, so Select can restyle the old and new tiles without walking
        /// the panel. It is cleared and refilled together with the tiles.
        /// </summary>
        readonly Dictionary<string, Border> _tileFor = new Dictionary<string, Border>();
        Item2D _selected;
        /// <summary>
        /// True while the code itself sets control values. The change handlers check it, so filling
        /// a control does not write the state back, redraw the tiles or check the size partway
        /// through.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Bumped by each ShowTiles call. Queued thumbnail loads compare against it and drop out
        /// once a newer redraw has replaced their tiles.
        /// </summary>
        int _generation;

        public Library2DWindow(Library2DState state, ImageSource icon = null)
        {
            _state = state;

            Title = "2D Library";
            if (icon != null) Icon = icon;
            Width = 1120; Height = 720;
            MinWidth = 860; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            Background = Brushes.White;

            // Shelves. The count next to each name is how many elements it holds across
            // all styles, so a shelf is known before it is opened.
            _shelves = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            foreach (string shelf in Catalog2D.Shelves)
            {
                // Counted across every style, so the number does not follow the style filter.
                int count = Catalog2D.All.Count(i => i.Shelf == shelf);
                _shelves.Items.Add(new ListBoxItem
                {
                    Tag = shelf,
                    Padding = new Thickness(10, 7, 10, 7),
                    Content = new DockPanel
                    {
                        LastChildFill = true,
                        Children =
                        {
                            Docked(new TextBlock
                            {
                                Text = count.ToString(CultureInfo.InvariantCulture),
                                Foreground = Soft,
                                Margin = new Thickness(10, 0, 0, 0),
                            }, Dock.Right),
                            new TextBlock { Text = shelf, Foreground = Ink },
                        },
                    },
                });
            }

            // The filter that decides what the shelf shows.
            _style = new ComboBox { Width = 130, ItemsSource = StyleFilters };
            _search = new TextBox
            {
                Width = 200,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 2, 4, 2),
            };

            _tiles = new WrapPanel();
            _scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _tiles,
                Padding = new Thickness(10, 0, 4, 10),
            };
            _count = new TextBlock { Foreground = Soft, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

            // The selection panel.
            _preview = new Image { Width = 236, Height = 236, Stretch = Stretch.Uniform };
            _name = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap };
            _detail = new TextBlock { Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            _sizeLabel = new TextBlock { Foreground = Ink, Margin = new Thickness(0, 14, 0, 4) };
            _size = new TextBox { Width = 110, Padding = new Thickness(4, 2, 4, 2) };
            _sizeHint = new TextBlock { Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            _problem = new TextBlock { Foreground = Problem, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            _place = new Button
            {
                Content = "Place in view",
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                IsDefault = true,
                Margin = new Thickness(0, 14, 0, 0),
            };

            var panel = new StackPanel { Width = 270, Margin = new Thickness(16, 14, 16, 14) };
            panel.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(1), Background = Brushes.White, Child = _preview, Padding = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Left });
            panel.Children.Add(new Border { Height = 12 });
            panel.Children.Add(_name);
            panel.Children.Add(_detail);
            panel.Children.Add(_sizeLabel);
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    _size,
                    new TextBlock { Text = "mm", Foreground = Soft, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) },
                },
            });
            panel.Children.Add(_sizeHint);
            panel.Children.Add(_place);
            panel.Children.Add(_problem);
            panel.Children.Add(new TextBlock
            {
                Foreground = Soft,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0),
                Text = "The first time, each element is built at its size and saved on this PC, which takes a few seconds. After that it loads at once. Each size is its own family, so sizes you placed before never change. Realistic elements are pictures.",
            });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new DockPanel { Background = Paper, Width = 250 };
            left.Children.Add(Docked(new TextBlock
            {
                Text = Catalog2D.All.Count + " elements at real size. Each shows only in the view you place it in.",
                Foreground = Soft,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 10, 12, 12),
            }, Dock.Bottom));
            left.Children.Add(Docked(new TextBlock
            {
                Text = "Shelves", FontWeight = FontWeights.SemiBold, Foreground = Ink,
                Margin = new Thickness(12, 12, 12, 6),
            }, Dock.Top));
            left.Children.Add(_shelves);

            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(14, 12, 14, 10),
            };
            toolbar.Children.Add(new TextBlock { Text = "Search", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Foreground = Ink });
            toolbar.Children.Add(_search);
            toolbar.Children.Add(new TextBlock { Text = "Style", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0), Foreground = Ink });
            toolbar.Children.Add(_style);
            toolbar.Children.Add(_count);

            var right = new DockPanel();
            right.Children.Add(Docked(toolbar, Dock.Top));
            right.Children.Add(_scroll);

            var selection = new Border { BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = panel };
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            Grid.SetColumn(selection, 2);
            grid.Children.Add(left);
            grid.Children.Add(right);
            grid.Children.Add(selection);
            Content = grid;

            // Each filter handler stores its value in the state before redrawing, so Visible reads
            // only from the state and the choice is kept for the next time the window opens.
            _shelves.SelectionChanged += (s, e) =>
            {
                if (_loading) return;
                var item = _shelves.SelectedItem as ListBoxItem;
                if (item == null) return;
                _state.Shelf = (string)item.Tag;
                ShowTiles();
            };
            _style.SelectionChanged += (s, e) =>
            {
                if (_loading) return;
                _state.StyleFilter = (string)_style.SelectedItem;
                ShowTiles();
            };
            _search.TextChanged += (s, e) =>
            {
                if (_loading) return;
                _state.Search = _search.Text;
                ShowTiles();
            };
            // Checks the size on every keystroke. A valid value is stored in the state straight
            // away, so it is kept even if the window is cancelled.
            _size.TextChanged += (s, e) => { if (!_loading) CheckSize(); };
            _place.Click += (s, e) => Place();
            // Setting DialogResult closes the dialog, so Escape cancels it and Chosen is left
            // unset.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) DialogResult = false; };

            // The three controls are filled while muted, so their handlers do not each call
            // ShowTiles. A single redraw then follows once the note is shown.
            _loading = true;
            _shelves.SelectedItem = _shelves.Items.Cast<ListBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == _state.Shelf)
                ?? _shelves.Items[0];
            _style.SelectedItem = StyleFilters.Contains(_state.StyleFilter) ? _state.StyleFilter : StyleFilters[0];
            _search.Text = _state.Search ?? "";
            _loading = false;
            // Set before ShowTiles, whose CheckSize keeps a problem text that equals the note.
            if (!string.IsNullOrEmpty(_state.Note)) _problem.Text = _state.Note;

            ShowTiles();
            Loaded += (s, e) => _search.Focus();
        }

        IEnumerable<Item2D> Visible()
        {
            // Search wins over the shelf, so "rose" finds the rose on whichever shelf has it.
            string words = (_state.Search ?? "").Trim().ToLowerInvariant();
            // Each space-separated word must appear in the element's search text, across all
            // shelves. For example, "red rose" matches only elements whose text contains both
            // "red" and "rose". Doubled spaces give empty words, which every text contains, so
            // they have no effect.
            var items = words.Length > 0
                ? Catalog2D.All.Where(i => words.Split(' ').All(w => i.Search.Contains(w)))
                : Catalog2D.All.Where(i => i.Shelf == _state.Shelf);
            // The style filter applies to both search results and shelf contents.
            if (_state.StyleFilter != StyleFilters[0]) items = items.Where(i => i.StyleName == _state.StyleFilter);
            return items;
        }

        void ShowTiles()
        {
            // Taken before the old tiles are cleared, so their pending thumbnail loads see a
            // changed number and skip.
            int generation = ++_generation;
            _tiles.Children.Clear();
            _tileFor.Clear();

            var visible = Visible().ToList();
            _count.Text = visible.Count == 1 ? "1 element" : visible.Count + " elements";
            // Results from more than one shelf can only come from a search. Each tile's subtitle
            // then names its shelf as well, for example "Trees – plan · Line".
            bool showingShelf = visible.Count > 1 && visible.Select(i => i.Shelf).Distinct().Count() > 1;

            foreach (var item in visible)
            {
                var image = new Image { Width = TileImage, Height = TileImage };
                var tile = new Border
                {
                    Width = TileImage + 18,
                    Margin = new Thickness(4),
                    Padding = new Thickness(8, 8, 8, 6),
                    BorderBrush = Line,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Background = Brushes.White,
                    Cursor = Cursors.Hand,
                    ToolTip = item.Name + " · " + item.StyleName,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            image,
                            new TextBlock { Text = item.Name, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) },
                            new TextBlock { Text = (showingShelf ? item.Shelf + " · " : "") + item.StyleName, Foreground = Soft, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis },
                        },
                    },
                };
                // A double click selects the element on its first click, then Place runs on the
                // second click.
                tile.MouseLeftButtonDown += (s, e) =>
                {
                    Select(item);
                    if (e.ClickCount == 2) Place();
                };
                _tiles.Children.Add(tile);
                _tileFor[Library2DState.Key(item)] = tile;

                // Rendered in the background, to keep the first paint quick; drawing
                // every thumbnail is not, so these are not on the critical path of
                // opening the window.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Tiles built by an earlier ShowTiles call are no longer shown, so their
                    // thumbnail is not drawn.
                    if (generation != _generation) return;
                    image.Source = Thumb(item, TileImage);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }

            // With nothing visible, ShowSelected(null) shows "Nothing matches" and disables
            // placing.
            var chosen = visible.FirstOrDefault(i => Library2DState.Key(i) == _state.SelectedKey)
                      ?? visible.FirstOrDefault();
            if (chosen != null) Select(chosen); else ShowSelected(null);
            _scroll.ScrollToTop();
        }

        static BitmapSource Thumb(Item2D item, int size)
        {
            // The drawn size is part of the key, so the 118 tile and the 236 preview are cached
            // separately.
            string key = Library2DState.Key(item) + "|" + size;
            BitmapSource source;
            if (Thumbs.TryGetValue(key, out source)) return source;
            // An element can fail to draw; it then shows without a picture instead of
            // throwing inside a selection redraw.
            try { source = Render2D.Thumbnail(item.Figure.Value, item.Style, size * 2, true); }
            catch (Exception) { source = null; }
            // A failed render is cached as null as well, so it is not tried again on every redraw.
            Thumbs[key] = source;
            return source;
        }

        void Select(Item2D item)
        {
            Border tile;
            // Resets the previous tile's highlight, but only if that tile is still shown.
            if (_selected != null && _tileFor.TryGetValue(Library2DState.Key(_selected), out tile))
            { tile.BorderBrush = Line; tile.BorderThickness = new Thickness(1); }

            _selected = item;
            _state.SelectedKey = Library2DState.Key(item);

            // The selected tile gets a thicker accent border, when it is among the current tiles.
            if (_tileFor.TryGetValue(_state.SelectedKey, out tile))
            { tile.BorderBrush = Accent; tile.BorderThickness = new Thickness(2); }

            ShowSelected(item);
        }

        void ShowSelected(Item2D item)
        {
            _place.IsEnabled = item != null;
            // Muted so that filling the size box does not check it against half-updated text.
            // CheckSize runs once at the end, after the limits and the hint are in place.
            _loading = true;
            if (item == null)
            {
                _preview.Source = null;
                _name.Text = "Nothing matches";
                _detail.Text = "Try another word, or All styles.";
                _sizeLabel.Text = "";
                _size.Text = "";
                _sizeHint.Text = "";
                _loading = false;
                return;
            }

            _preview.Source = Thumb(item, 236);
            _name.Text = item.Name;
            _detail.Text = item.Shelf + " · " + item.StyleName;
            _sizeLabel.Text = item.SizeName == "Canopy" ? "Canopy width" : item.SizeName;
            double size;
            // Offers the size typed earlier for this element, or else its default, as whole
            // millimetres. For example, 2450.6 is shown as "2451".
            _size.Text = (_state.Sizes.TryGetValue(Library2DState.Key(item), out size) ? size : item.DefaultSize)
                .ToString("0", CultureInfo.InvariantCulture);
            _sizeHint.Text = item.Note + " From " + item.MinSize.ToString("0")
                + " to " + item.MaxSize.ToString("0") + " mm.";
            _loading = false;
            CheckSize();
        }

        bool TryReadSize(out double size)
        {
            // Dropping commas lets "2,500" read as 2500.
            string text = (_size.Text ?? "").Trim().Replace(",", "");
            // Commas are dropped; the invariant format is tried first, then the user's.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out size)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out size);
        }

        bool CheckSize()
        {
            // With nothing selected there is no range to check against, so the size counts as
            // invalid.
            if (_selected == null) return false;
            double size;
            // Both limits are inclusive. With a range of 500 to 3000, "3000" passes, while "3001",
            // "499" and empty or non-numeric text all show the range and disable placing.
            if (!TryReadSize(out size) || size < _selected.MinSize || size > _selected.MaxSize)
            {
                _problem.Text = "Type a size from " + _selected.MinSize.ToString("0")
                    + " to " + _selected.MaxSize.ToString("0") + " mm.";
                _place.IsEnabled = false;
                return false;
            }
            // Clears only its own earlier message. A caller's note stays until the element is
            // placed.
            if (_problem.Text != _state.Note) _problem.Text = "";
            _place.IsEnabled = true;
            // Stored rounded to whole millimetres under the element's key, so ShowSelected offers
            // it again.
            _state.Sizes[Library2DState.Key(_selected)] = Math.Round(size);
            return true;
        }

        void Place()
        {
            // Checked again because a double click can call this directly, whatever state the
            // button is in.
            if (_selected == null || !CheckSize()) return;
            double size;
            // The value is read again because CheckSize reports only whether it is valid. Having
            // passed that check, it parses here too.
            TryReadSize(out size);
            _state.Chosen = _selected;
            _state.ChosenSize = Math.Round(size);
            // The note was for this opening only, so a successful placement removes it.
            _state.Note = null;
            DialogResult = true;
        }

        /// <summary>
        /// Pins a child to its edge of a DockPanel. A one-line object initialiser cannot
        /// reach Dock.
        /// </summary>
        static T Docked<T>(T element, Dock dock) where T : UIElement
        {
            DockPanel.SetDock(element, dock);
            return element;
        }
    }
}
