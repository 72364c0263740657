/*
 * Lets the user pick and send a GIF from server search results or from their own recent and saved
 * lists. On load the window asks whether search is available, builds the tabs from that answer and
 * opens the first one. ShowAsync resets the grid and routes to SearchAsync or MineAsync, which add
 * tiles; each tile loads its image in the background and sends on click. Overlapping loads share
 * the _run counter, so only the latest request writes to the grid. _saved must be filled before
 * tiles are drawn, because the star buttons read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using XamlAnimatedGif;
using TalneNia.App.Services;

namespace TalneNia.App.Views
{
    /// <summary>
    /// The GIF picker. Search is offered when the server supports it; Recent and
    /// Saved always work.
    /// </summary>
    public sealed class GifPickerWindow : Window
    {
        private readonly Session _s;
        private readonly string _convo;
        private readonly long? _replyTo;

        private readonly WrapPanel _grid;
        private readonly TextBox _query;
        private readonly TextBlock _note;
        private readonly StackPanel _tabs;
        private readonly Button _more;
        private readonly DispatcherTimer _typing;
        private HashSet<string> _saved = new();
        private string _tab = "recent";
        /// <summary>
        /// _next is the paging position passed back to the server. _run numbers each load so that a
        /// reply to an older load is dropped.
        /// </summary>
        private int _next, _run;
        /// <summary>
        /// _canSearch is set once on load. _busy blocks a second send while one is in flight.
        /// </summary>
        private bool _canSearch, _busy;
        public bool Sent { get; private set; }

        public GifPickerWindow(Session s, string convo, long? replyTo)
        {
            _s = s;
            _convo = convo;
            _replyTo = replyTo;
            Title = "GIFs";
            Width = 460;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "MaterialDesign.Brush.Card.Background");
            SetResourceReference(ForegroundProperty, "MaterialDesign.Brush.Foreground");

            _grid = new WrapPanel();
            _query = new TextBox { Margin = new Thickness(0, 8, 0, 4), Padding = new Thickness(8, 6, 8, 6) };
            _note = new TextBlock { Opacity = .7, Margin = new Thickness(2, 6, 2, 2), TextWrapping = TextWrapping.Wrap };
            _tabs = new StackPanel { Orientation = Orientation.Horizontal };
            _more = new Button { Content = "More", Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            _typing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel { Children = { _grid, _note, _more } } };
            var root = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(_tabs, Dock.Top);
            DockPanel.SetDock(_query, Dock.Top);
            root.Children.Add(_tabs);
            root.Children.Add(_query);
            root.Children.Add(scroll);
            Content = root;

            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            // Every keystroke restarts the timer, so a search fires 450 ms after typing stops.
            _query.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
            // A tick fires a search only while the Search tab is open.
            _typing.Tick += async (_, _) => { _typing.Stop(); if (_tab == "search") await SearchAsync(false); };
            _more.Click += async (_, _) => await SearchAsync(true);
            Loaded += async (_, _) =>
            {
                // Any failure of the capability check is treated as no search, which leaves Recent
                // as the opening tab.
                try { _canSearch = await _s.Chat.GifSearchOnAsync(); } catch { _canSearch = false; }
                BuildTabs();
                await ShowAsync(_canSearch ? "search" : "recent");
            };
            Closed += (_, _) => _typing.Stop();
        }

        private void BuildTabs()
        {
            _tabs.Children.Clear();
            var tabs = new List<(string key, string label)>();
            if (_canSearch) tabs.Add(("search", "Search"));
            tabs.Add(("recent", "Recent"));
            tabs.Add(("saved", "Saved"));
            foreach (var (key, label) in tabs)
            {
                // Tag holds the key that ShowAsync compares against to decide which button is
                // checked.
                var b = new ToggleButton { Content = label, Margin = new Thickness(0, 0, 6, 0),
                    Tag = key, IsChecked = key == _tab, MinWidth = 76 };
                b.Click += async (_, _) => await ShowAsync(key);
                _tabs.Children.Add(b);
            }
        }

        private async Task ShowAsync(string tab)
        {
            _tab = tab;
            // Exactly one toggle stays checked, because clicking an already active ToggleButton
            // would otherwise uncheck it.
            foreach (ToggleButton t in _tabs.Children) t.IsChecked = (string)t.Tag == tab;
            _query.Visibility = tab == "search" ? Visibility.Visible : Visibility.Collapsed;
            _grid.Children.Clear();
            _more.Visibility = Visibility.Collapsed;
            _note.Text = "";
            _next = 0;
            if (tab == "search")
            {
                _query.Focus();
                await SearchAsync(false);
                return;
            }
            await MineAsync(tab);
        }

        private async Task SearchAsync(bool append)
        {
            int run = ++_run;
            // Append keeps the existing tiles and continues from the _next that the previous page
            // returned. A fresh search clears both.
            if (!append) { _grid.Children.Clear(); _next = 0; }
            _more.Visibility = Visibility.Collapsed;
            _note.Text = "Searching…";
            try
            {
                var (gifs, next) = await _s.Chat.GifSearchAsync(_query.Text.Trim(), _next);
                // A newer load started while this one was waiting, so this reply is discarded
                // untouched.
                if (run != _run) return;
                _next = next;
                foreach (var g in gifs) AddTile(g.id, byHash: false);
                _note.Text = _grid.Children.Count == 0 ? "Nothing found." : "Search by GIPHY";
                // More shows only when this page returned exactly 24 results; a shorter page hides
                // it.
                _more.Visibility = gifs.Count == 24 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { if (run == _run) _note.Text = ex.Message; }
        }

        private async Task MineAsync(string which)
        {
            int run = ++_run;
            _note.Text = "Loading…";
            try
            {
                // Both lists come back in one call, so the saved set is refreshed even on the
                // Recent tab, before any star is drawn.
                var (saved, recent) = await _s.Chat.GifMineAsync();
                if (run != _run) return;
                _saved = saved.ToHashSet();
                var list = which == "saved" ? saved : recent;
                foreach (string h in list) AddTile(h, byHash: true);
                _note.Text = list.Count > 0 ? ""
                    : which == "saved" ? "No saved GIFs yet. Click the star on a GIF in Recent to keep it."
                    : "GIFs you send will be here.";
            }
            catch (Exception ex) { if (run == _run) _note.Text = ex.Message; }
        }

        private void AddTile(string key, bool byHash)
        {
            var image = new Image { Stretch = Stretch.UniformToFill, Width = 200, Height = 150 };
            var frame = new Border
            {
                Width = 200, Height = 150, Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(8), ClipToBounds = true, Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)),
            };
            var stack = new Grid();
            stack.Children.Add(image);
            // Stars appear only on hash-keyed tiles, which come from Recent and Saved. Search
            // results are keyed by id and cannot be starred.
            if (byHash)
            {
                var star = new Button { Content = _saved.Contains(key) ? "★" : "☆", Width = 30, Height = 30,
                    Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4),
                    ToolTip = _saved.Contains(key) ? "Remove from Saved" : "Save this GIF" };
                star.Click += async (_, e) =>
                {
                    e.Handled = true;      // the tile underneath must not send it
                    bool on = !_saved.Contains(key);
                    try
                    {
                        await _s.Chat.GifSaveAsync(key, on);
                        // The local set changes only after the server call succeeds, so a failure
                        // leaves the star as it was.
                        if (on) _saved.Add(key); else _saved.Remove(key);
                        // Unsaving on the Saved tab reloads that tab so the tile drops out. On
                        // other tabs the glyph just flips.
                        if (_tab == "saved" && !on) await ShowAsync("saved");
                        else star.Content = on ? "★" : "☆";
                    }
                    catch (Exception ex) { _note.Text = ex.Message; }
                };
                stack.Children.Add(star);
            }
            frame.Child = stack;
            frame.MouseLeftButtonUp += async (_, e) =>
            {
                // The click is ignored if it was already handled or while a send is running. The
                // whole window stays disabled until the call ends.
                if (e.Handled || _busy) return;
                _busy = true;
                IsEnabled = false;
                try
                {
                    await _s.Chat.GifSendAsync(_convo, key, byHash, _replyTo);
                    // On success, Sent tells the opener that a GIF went out before the window
                    // closes. On failure, the state is restored so another tile can be tried.
                    Sent = true;
                    Close();
                }
                catch (Exception ex)
                {
                    _busy = false;
                    IsEnabled = true;
                    MessageBox.Show(this, "GIF: " + ex.Message, "TalneNia");
                }
            };
            _grid.Children.Add(frame);
            // Loading is started without being awaited, so tiles appear at once and fill in as
            // their bytes arrive.
            _ = LoadAsync(image, frame, key, byHash);
        }

        private async Task LoadAsync(Image image, Border frame, string key, bool byHash)
        {
            // A tile whose bytes fail to load is removed from the grid instead of staying empty.
            try
            {
                byte[] bytes = await _s.Chat.GifBytesAsync(byHash, key);
                // The bytes go to the animated GIF library as a stream, so the image plays rather
                // than showing one frame.
                AnimationBehavior.SetSourceStream(image, new MemoryStream(bytes));
            }
            catch { _grid.Children.Remove(frame); }
        }
    }
}
