/*
 * Builds a full-screen guided wizard in code from a list of steps: a left rail with the heading,
 * icon and a numbered progress list, and a right column with the step's title, scrolling body,
 * error line and Back, Skip and Next buttons. Show renders the step at an index and rebuilds the
 * progress list; Back and Skip move through Go with no checks, while Next awaits the step's
 * Validate and either stays with an error, moves on, or on the last step closes with Finished set.
 * Paragraph and Tip are static helpers for building step bodies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;

namespace TalneNia.App.Views;

/// <summary>One screen in a guided, numbered wizard.</summary>
public sealed class WizardStep
{
    /// <summary>
    /// Shown both as the page heading and as the step's entry in the rail's progress list.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>A line under the title. Keep it in plain words.</summary>
    public string Subtitle { get; init; } = "";

    /// <summary>A Material Design icon name shown in the side panel.</summary>
    public string Icon { get; init; } = "Star";

    /// <summary>
    /// Defaults to an empty Grid so a step with no body still renders.
    /// </summary>
    public UIElement Body { get; init; } = new Grid();
    public string NextText { get; init; } = "Next";

    /// <summary>Shows a Skip button; the person may leave this step blank.</summary>
    public bool CanSkip { get; init; }

    /// <summary>Checked before moving on. Return a message to stay put, or null.</summary>
    public Func<Task<string?>>? Validate { get; init; }
}

/// <summary>
/// A full-screen wizard: a branded panel on the left showing where the person
/// is, and the current step on the right with Back / Next buttons.
/// </summary>
public sealed class WizardWindow : Window
{
    /// <summary>
    /// Indexed directly by _index; an empty list would throw when the first step is shown on
    /// Loaded.
    /// </summary>
    private readonly IReadOnlyList<WizardStep> _steps;
    /// <summary>
    /// Hosts the current step's Body and is the element the slide and fade animate.
    /// </summary>
    private readonly ContentControl _page = new();
    private readonly TextBlock _title = new() { FontSize = 28, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _subtitle = new() { Opacity = 0.7, FontSize = 14.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 18) };
    /// <summary>
    /// MinHeight keeps one line reserved, so showing an error does not shift the buttons.
    /// </summary>
    private readonly TextBlock _error = new() { Foreground = new SolidColorBrush(Color.FromRgb(217, 48, 37)), TextWrapping = TextWrapping.Wrap, MinHeight = 22, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _back = new() { Content = "Back", MinWidth = 90, Height = 40 };
    private readonly Button _next = new() { MinWidth = 130, Height = 40 };
    private readonly Button _skip = new() { Content = "Skip", Height = 40, Visibility = Visibility.Collapsed };
    private readonly StackPanel _dots = new() { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(0, 28, 0, 0) };
    private readonly TextBlock _sideTitle = new() { Foreground = System.Windows.Media.Brushes.White, FontSize = 26, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
    private readonly PackIcon _icon = new() { Width = 64, Height = 64, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };

    /// <summary>
    /// Index of the visible step; only Show changes it, and the buttons move relative to it.
    /// </summary>
    private int _index;

    /// <summary>
    /// True only once the last step has passed validation; closing the window any other way leaves
    /// it false.
    /// </summary>
    public bool Finished { get; private set; }

    public WizardWindow(string heading, IReadOnlyList<WizardStep> steps, string? logoPath = null)
    {
        _steps = steps;
        Title = heading;
        Width = 880; Height = 600;
        MinWidth = 760; MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable, Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        // Resource references, unlike fixed brushes, follow a theme change made while the window
        // is open.
        SetResourceReference(BackgroundProperty, "MaterialDesign.Brush.Background");
        SetResourceReference(ForegroundProperty, "MaterialDesign.Brush.Foreground");

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Side rail.
        var rail = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("Rail.Background"),
            Padding = new Thickness(30, 34, 24, 28)
        };
        var side = new StackPanel();
        if (logoPath != null)
            side.Children.Add(new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath, UriKind.RelativeOrAbsolute)),
                Width = 56, Height = 56, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 20)
            });
        side.Children.Add(_icon);
        side.Children.Add(_sideTitle);
        side.Children.Add(_dots);
        rail.Child = side;
        Grid.SetColumn(rail, 0);
        root.Children.Add(rail);

        // Main column.
        var main = new Grid { Margin = new Thickness(44, 36, 44, 24) };
        // Row 0 takes all spare height for the header and body; row 1 sizes to the buttons.
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The step body scrolls between the header and the buttons, so a long
        // form never pushes the heading or the Next button out of reach.
        var header = new DockPanel();
        var headings = new StackPanel();
        headings.Children.Add(_title);
        headings.Children.Add(_subtitle);
        DockPanel.SetDock(headings, Dock.Top);
        header.Children.Add(headings);
        var pageScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _page
        };
        var body = new DockPanel();
        // The error is docked before the scroll viewer is added, so the viewer, as the last child,
        // fills the space between the headings and the error line.
        DockPanel.SetDock(_error, Dock.Bottom);
        body.Children.Add(_error);
        body.Children.Add(pageScroll);
        header.Children.Add(body);
        main.Children.Add(header);

        // Buttons.
        var nav = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        _back.Style = (Style)FindResource("MaterialDesignOutlinedButton");
        _next.Style = (Style)FindResource("MaterialDesignRaisedButton");
        _skip.Style = (Style)FindResource("MaterialDesignFlatButton");
        // IsDefault lets Enter trigger Next, and so run validation.
        _next.IsDefault = true;
        // Right-docked children stack inward in the order added, so Next sits at the far right
        // with Skip to its left, and Back, added last, fills the rest aligned left.
        DockPanel.SetDock(_next, Dock.Right);
        DockPanel.SetDock(_skip, Dock.Right);
        nav.Children.Add(_next);
        nav.Children.Add(_skip);
        nav.Children.Add(_back);
        _back.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Grid.SetRow(nav, 1);
        main.Children.Add(nav);

        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        Content = root;

        // Back and Skip bypass Validate; Go ignores indexes past either end, so Back on the first
        // step and Skip on the last do nothing.
        _back.Click += (_, _) => Go(_index - 1);
        _skip.Click += (_, _) => Go(_index + 1);
        _next.Click += async (_, _) => await NextAsync();

        // The first step is shown once the window loads, with first set so it appears without
        // animation.
        Loaded += (_, _) => Show(0, first: true);
    }

    private async Task NextAsync()
    {
        var step = _steps[_index];
        // Next stays disabled while validation runs so a second click cannot start another pass;
        // finally re-enables it whether validation passes, returns a problem or throws.
        _next.IsEnabled = false;
        _error.Text = "";
        try
        {
            if (step.Validate != null)
            {
                var problem = await step.Validate();
                // A non-null message keeps the person on this step and shows the message in red.
                if (problem != null) { _error.Text = problem; return; }
            }
        }
        finally { _next.IsEnabled = true; }

        // Passing the last step ends the wizard: Finished and DialogResult are set to true and the
        // window closes instead of advancing.
        if (_index == _steps.Count - 1)
        {
            Finished = true;
            DialogResult = true;
            Close();
            return;
        }
        Go(_index + 1);
    }

    private void Go(int to)
    {
        if (to < 0 || to >= _steps.Count) return;
        _error.Text = "";
        Show(to, first: false);
    }

    private void Show(int to, bool first)
    {
        // Direction is worked out before _index changes; on the first show both are 0, so it
        // counts as forward.
        var forward = to >= _index;
        _index = to;
        var step = _steps[to];

        _title.Text = step.Title;
        _subtitle.Text = step.Subtitle;
        // On the first step the rail shows the window heading set from the constructor; later
        // steps show their own title.
        _sideTitle.Text = to == 0 ? Title : step.Title;
        // An icon name that is not a PackIconKind falls back to StarOutline.
        _icon.Kind = Enum.TryParse<PackIconKind>(step.Icon, out var k) ? k : PackIconKind.StarOutline;

        _page.Content = step.Body;
        // Hidden, unlike Collapsed, keeps Back's place in the layout while it is out of use.
        _back.Visibility = to == 0 ? Visibility.Hidden : Visibility.Visible;
        _skip.Visibility = step.CanSkip ? Visibility.Visible : Visibility.Collapsed;
        _next.Content = step.NextText;

        BuildDots();

        // A small horizontal slide with an opacity cross-fade.
        if (!first)
        {
            // Forward moves slide in from 36 px right, backward moves from 36 px left; a new
            // transform is made each time so the previous animation does not carry over.
            var t = new TranslateTransform(forward ? 36 : -36, 0);
            _page.RenderTransform = t;
            // The fade takes 260 ms and the slide 320 ms with ease-out, so the page is fully
            // visible slightly before it settles.
            _page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(forward ? 36 : -36, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    private void BuildDots()
    {
        // Rebuilt in full on every Show. With four steps at index 2, steps 1 and 2 show a check
        // mark on a mostly opaque dot, step 3 shows "3" on solid white, and step 4 shows "4" on a
        // faint dot at 0.55 opacity.
        _dots.Children.Clear();
        for (int i = 0; i < _steps.Count; i++)
        {
            var done = i < _index;
            var current = i == _index;
            var dot = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = current ? System.Windows.Media.Brushes.White
                    : done ? new SolidColorBrush(Color.FromArgb(200, 255, 255, 255))
                    : new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = done ? "✓" : (i + 1).ToString(),
                    FontSize = 11.5, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = current || done ? new SolidColorBrush(Color.FromRgb(27, 36, 104)) : System.Windows.Media.Brushes.White
                }
            };
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 5),
                Opacity = current ? 1 : done ? 0.85 : 0.55
            };
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = _steps[i].Title, Foreground = System.Windows.Media.Brushes.White,
                FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5
            });
            _dots.Children.Add(row);
        }
    }

    /// <summary>A plain block of helper text for a step body.</summary>
    public static TextBlock Paragraph(string text, double opacity = 0.8) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Opacity = opacity, FontSize = 14,
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>A soft card with a symbol, a short title, and a sentence or two.</summary>
    public static UIElement Tip(string icon, string title, string text)
    {
        // The icon tile is docked left, and the title and text stack fills the rest; an unknown
        // icon name shows StarOutline.
        var dock = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
        var tile = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(40, 79, 107, 255)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 14, 0),
            Child = new PackIcon
            {
                Kind = Enum.TryParse<PackIconKind>(icon, out var k) ? k : PackIconKind.StarOutline,
                Width = 22, Height = 22, Foreground = new SolidColorBrush(Color.FromRgb(79, 107, 255)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(tile, Dock.Left);
        dock.Children.Add(tile);
        var copy = new StackPanel();
        copy.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14.5 });
        copy.Children.Add(new TextBlock { Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 2, 0, 0) });
        dock.Children.Add(copy);
        return dock;
    }
}
