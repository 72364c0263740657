// Stand-in for the MaterialDesignThemes package's palette: a Theme holds the colours, and
// PaletteHelper.SetTheme puts them into the application's brushes, which the XAML reads through
// DynamicResource, so a change shows at once.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public sealed class Theme
{
    public static Theme Light { get; } = new()
    {
        Background = Color.FromRgb(0xFA, 0xFA, 0xFA), Paper = Colors.White, CardBackground = Colors.White,
        Foreground = Color.FromArgb(0xDD, 0, 0, 0), Divider = Color.FromArgb(0x1F, 0, 0, 0),
    };
    public static Theme Dark { get; } = new()
    {
        Background = Color.FromRgb(0x30, 0x30, 0x30), Paper = Color.FromRgb(0x42, 0x42, 0x42),
        CardBackground = Color.FromRgb(0x42, 0x42, 0x42), Foreground = Colors.White,
        Divider = Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF),
    };

    public Color Background { get; set; }
    public Color Paper { get; set; }
    public Color CardBackground { get; set; }
    public Color Foreground { get; set; }
    public Color Divider { get; set; }
    public Color Primary { get; set; } = Color.FromRgb(0x2F, 0x6F, 0xED);
    public Color Secondary { get; set; } = Color.FromRgb(0x2F, 0x6F, 0xED);

    /// <summary>Takes the surface and text colours of Light or Dark; the accents stay.</summary>
    public void SetBaseTheme(Theme baseTheme)
    {
        Background = baseTheme.Background;
        Paper = baseTheme.Paper;
        CardBackground = baseTheme.CardBackground;
        Foreground = baseTheme.Foreground;
        Divider = baseTheme.Divider;
    }

    public void SetPrimaryColor(Color color) => Primary = color;
    public void SetSecondaryColor(Color color) => Secondary = color;

    internal Theme Copy() => (Theme)MemberwiseClone();
}

public sealed class PaletteHelper
{
    private static Theme _current = Theme.Light.Copy();

    /// <summary>A copy of the theme in use, to change and hand back to SetTheme.</summary>
    public Theme GetTheme() => _current.Copy();

    public void SetTheme(Theme theme)
    {
        _current = theme.Copy();
        var r = Application.Current.Resources;
        static SolidColorBrush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        r["MaterialDesign.Brush.Background"] = Solid(theme.Background);
        r["MaterialDesignPaper"] = Solid(theme.Paper);
        r["MaterialDesign.Brush.Card.Background"] = Solid(theme.CardBackground);
        r["MaterialDesign.Brush.Foreground"] = Solid(theme.Foreground);
        r["MaterialDesignDivider"] = Solid(theme.Divider);
        r["MaterialDesign.Brush.Primary"] = r["PrimaryHueMidBrush"] = Solid(theme.Primary);
        // The light shade is the primary colour a third of the way to white.
        r["MaterialDesign.Brush.Primary.Light"] = Solid(Color.FromRgb((byte)(theme.Primary.R + (255 - theme.Primary.R) / 3),
            (byte)(theme.Primary.G + (255 - theme.Primary.G) / 3), (byte)(theme.Primary.B + (255 - theme.Primary.B) / 3)));
    }
}
