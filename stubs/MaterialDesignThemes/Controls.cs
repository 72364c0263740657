// Stand-in for the MaterialDesignThemes package, which NuGet here does not serve: the icon,
// card, badge and hint that TalneNia's XAML and code use, written on plain WPF. Their looks are
// in Themes/Generic.xaml; the named styles and brushes in Themes/Defaults.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MaterialDesignThemes.Wpf;

/// <summary>The icons the project names, each drawn as a text symbol.</summary>
public enum PackIconKind
{
    AccountMultiple, AccountOutline, AccountPlus, BellRing, ChatOutline, Check, Close, CloudAlert,
    CloudCheck, Delete, DotsVertical, Domain, File, FileGifBox, FileOutline, FolderOutline,
    FolderSync, HandWave, Harddisk, Lock, Magnify, MessageText, Microphone, Palette, Paperclip,
    Pause, Phone, Pin, Play, Power, RocketLaunch, Send, Server, ServerNetwork, ShieldLock, Star,
    StarOutline, Video,
}

/// <summary>
/// The package's PackIcon draws a vector path that it exposes as Data; this one has no Data and
/// shows Glyph as text instead.
/// </summary>
public class PackIcon : Control
{
    private static readonly Dictionary<PackIconKind, string> Glyphs = new()
    {
        [PackIconKind.AccountMultiple] = "👥", [PackIconKind.AccountOutline] = "👤", [PackIconKind.AccountPlus] = "👤+",
        [PackIconKind.BellRing] = "🔔", [PackIconKind.ChatOutline] = "💬", [PackIconKind.Check] = "✓",
        [PackIconKind.Close] = "✕", [PackIconKind.CloudAlert] = "☁!", [PackIconKind.CloudCheck] = "☁✓",
        [PackIconKind.Delete] = "🗑", [PackIconKind.DotsVertical] = "⋮", [PackIconKind.Domain] = "🏢",
        [PackIconKind.File] = "📄", [PackIconKind.FileGifBox] = "GIF", [PackIconKind.FileOutline] = "📄",
        [PackIconKind.FolderOutline] = "📁", [PackIconKind.FolderSync] = "📁⟳", [PackIconKind.HandWave] = "👋",
        [PackIconKind.Harddisk] = "🖴", [PackIconKind.Lock] = "🔒", [PackIconKind.Magnify] = "🔍",
        [PackIconKind.MessageText] = "🗨", [PackIconKind.Microphone] = "🎤", [PackIconKind.Palette] = "🎨",
        [PackIconKind.Paperclip] = "📎", [PackIconKind.Pause] = "⏸", [PackIconKind.Phone] = "📞",
        [PackIconKind.Pin] = "📌", [PackIconKind.Play] = "▶", [PackIconKind.Power] = "⏻",
        [PackIconKind.RocketLaunch] = "🚀", [PackIconKind.Send] = "➤", [PackIconKind.Server] = "🖥",
        [PackIconKind.ServerNetwork] = "🖧", [PackIconKind.ShieldLock] = "🛡", [PackIconKind.Star] = "★",
        [PackIconKind.StarOutline] = "☆", [PackIconKind.Video] = "🎥",
    };

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind),
        typeof(PackIconKind), typeof(PackIcon),
        new PropertyMetadata(PackIconKind.Star, (d, e) => d.SetValue(GlyphKey, Glyphs[(PackIconKind)e.NewValue])));
    private static readonly DependencyPropertyKey GlyphKey = DependencyProperty.RegisterReadOnly(nameof(Glyph),
        typeof(string), typeof(PackIcon), new PropertyMetadata(Glyphs[PackIconKind.Star]));
    public static readonly DependencyProperty GlyphProperty = GlyphKey.DependencyProperty;

    static PackIcon() => DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));

    public PackIconKind Kind { get => (PackIconKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string Glyph => (string)GetValue(GlyphProperty);
}

/// <summary>A raised surface for a group of controls.</summary>
public class Card : ContentControl
{
    /// <summary>
    /// The package's Card also has properties such as UniformCornerRadius; this one has none of its
    /// own, so XAML that sets them would not compile.
    /// </summary>
    static Card() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
}

/// <summary>Content with a small count in its corner; no badge while Badge is null.</summary>
public class Badged : ContentControl
{
    /// <summary>
    /// Badge is the only property here; the package's Badged also has placement and color
    /// properties such as BadgePlacementMode.
    /// </summary>
    public static readonly DependencyProperty BadgeProperty = DependencyProperty.Register(nameof(Badge),
        typeof(object), typeof(Badged));

    static Badged() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Badged), new FrameworkPropertyMetadata(typeof(Badged)));

    public object? Badge { get => GetValue(BadgeProperty); set => SetValue(BadgeProperty, value); }
}

/// <summary>A hint drawn inside an empty text box, password box or combo box.</summary>
public static class HintAssist
{
    /// <summary>
    /// Only Hint is declared; the package's HintAssist also has other attached properties such as
    /// IsFloating.
    /// </summary>
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint",
        typeof(object), typeof(HintAssist), new PropertyMetadata(null, (d, e) => { if (e.OldValue == null) Watch(d); }));

    public static object? GetHint(DependencyObject d) => d.GetValue(HintProperty);
    public static void SetHint(DependencyObject d, object? value) => d.SetValue(HintProperty, value);

    private static void Watch(DependencyObject d)
    {
        if (d is not Control c) return;
        void Show(object? s, EventArgs e)
        {
            if (AdornerLayer.GetAdornerLayer(c) is not { } layer) return;
            foreach (var old in layer.GetAdorners(c)?.OfType<HintAdorner>() ?? []) layer.Remove(old);
            layer.Add(new HintAdorner(c));
        }
        c.Loaded += Show;
        if (c.IsLoaded) Show(c, EventArgs.Empty);
        c.IsVisibleChanged += (_, _) => Redraw(c);
        switch (c)
        {
            case TextBox t: t.TextChanged += (_, _) => Redraw(c); break;
            case PasswordBox p: p.PasswordChanged += (_, _) => Redraw(c); break;
            case ComboBox b: b.SelectionChanged += (_, _) => Redraw(c); break;
        }
    }

    private static void Redraw(Control c) =>
        AdornerLayer.GetAdornerLayer(c)?.GetAdorners(c)?.OfType<HintAdorner>().ToList().ForEach(a => a.InvalidateVisual());

    private sealed class HintAdorner : Adorner
    {
        private readonly Control c;

        public HintAdorner(Control control) : base(control) { c = control; IsHitTestVisible = false; }

        protected override void OnRender(DrawingContext dc)
        {
            bool empty = c switch
            {
                TextBox t => t.Text.Length == 0,
                PasswordBox p => p.Password.Length == 0,
                ComboBox b => b.SelectedItem == null && string.IsNullOrEmpty(b.Text),
                _ => false,
            };
            if (!empty || !c.IsVisible || GetHint(c)?.ToString() is not { Length: > 0 } hint) return;
            var text = new FormattedText(hint, System.Globalization.CultureInfo.CurrentCulture, c.FlowDirection,
                new Typeface(c.FontFamily, c.FontStyle, c.FontWeight, c.FontStretch), c.FontSize,
                c.Foreground, VisualTreeHelper.GetDpi(c).PixelsPerDip);
            dc.PushOpacity(0.55);
            dc.DrawText(text, new Point(c.Padding.Left + c.BorderThickness.Left + 3,
                Math.Max(0, (c.ActualHeight - text.Height) / 2)));
            dc.Pop();
        }
    }
}
