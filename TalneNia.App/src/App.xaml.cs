/*
 * Starts the app by loading saved settings, applying the colour theme and opening the first
 * window. ShowStart runs onboarding when it is needed, then opens the main window if signed in or
 * the login window if not, and closes whichever window was main before. ApplyTheme resolves light
 * or dark, sets the Material Design palette, and swaps the card and chat bubble brushes in the app
 * resources; IsDark records the result.
 */
using System.Windows;
using TalneNia.App.Services;
using TalneNia.App.Views;

namespace TalneNia.App;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();
    public static bool IsDark { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Settings must be replaced here, before ApplyTheme and ShowStart read it.
        Settings = AppSettings.Load();
        ApplyTheme(Settings.Theme);
        ShowStart();
    }

    public static void ShowStart()
    {
        if (Onboarding.Needed(Settings))
        {
            // Onboarding runs a short-lived window; keep the app alive until it ends.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Onboarding.Run(Settings);
            Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        // The new window becomes MainWindow and is shown before the old one closes, so under
        // OnLastWindowClose the app never reaches zero windows and exits.
        var prev = Current.MainWindow;
        Window next = Settings.SignedIn ? new MainWindow() : new LoginWindow();
        Current.MainWindow = next;
        next.Show();
        prev?.Close();
    }

    public static void ApplyTheme(string theme)
    {
        // Only "dark", or "system" with Windows in dark mode, gives dark; any other string, such
        // as "light", gives light.
        bool dark = theme == "dark" || (theme == "system" && SystemUsesDarkMode());
        IsDark = dark;

        var palette = new MaterialDesignThemes.Wpf.PaletteHelper();
        var t = palette.GetTheme();
        t.SetBaseTheme(dark ? MaterialDesignThemes.Wpf.Theme.Dark : MaterialDesignThemes.Wpf.Theme.Light);
        t.SetPrimaryColor(System.Windows.Media.Color.FromRgb(0x2F, 0x6F, 0xED));
        t.SetSecondaryColor(System.Windows.Media.Color.FromRgb(0x2F, 0x6F, 0xED));
        t.Background = dark ? System.Windows.Media.Color.FromRgb(0x14, 0x16, 0x1A) : System.Windows.Media.Color.FromRgb(0xF3, 0xF4, 0xF6);
        palette.SetTheme(t);
        var card = new System.Windows.Media.SolidColorBrush(dark
            ? System.Windows.Media.Color.FromRgb(0x1D, 0x20, 0x26)
            : System.Windows.Media.Colors.White);
        // Freezing makes the brush immutable before it is shared through the application
        // resources.
        card.Freeze();
        Current.Resources["MaterialDesign.Brush.Card.Background"] = card;
        static System.Windows.Media.Brush Solid(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
        // These keys are overwritten on every call, so calling ApplyTheme again switches the
        // bubble colours live.
        Current.Resources["Bubble.Mine"] = dark ? Solid(0x24, 0x47, 0x7F) : Solid(0xD6, 0xE4, 0xFF);
        Current.Resources["Bubble.Theirs"] = dark ? Solid(0x24, 0x28, 0x2F) : Solid(0xFF, 0xFF, 0xFF);
    }

    private static bool SystemUsesDarkMode()
    {
        try
        {
            int? v = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) as int?;
            // A missing value defaults to 1 and reads as light; only a stored 0 means dark, and
            // any exception also falls back to light.
            return v == 0;
        }
        catch (Exception) { return false; }
    }
}
