/*
 * Backs the settings page: Init fills the controls from the session's settings and stores the
 * session and drive callback that every handler later uses, so it must run before any handler
 * fires. Theme and drive letter changes are saved straight to settings and applied at once. Do Not
 * Disturb buttons send a chosen end time to the chat service and redraw the status from the time
 * it returns. Sign out asks first, then returns the app to its start screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using TalneNia.App.Services;
using MessageBox = System.Windows.MessageBox;

namespace TalneNia.App.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set only by Init; the null! start means a handler that runs before Init would dereference
    /// null.
    /// </summary>
    private Session _s = null!;
    /// <summary>
    /// True while Init sets radio buttons in code, so OnTheme ignores the Checked events that
    /// causes instead of saving and reapplying the theme.
    /// </summary>
    private bool _loading;
    // Re-asserts the drive entry after the drive letter setting changes.
    private Action _refreshDrive = () => { };

    public SettingsView()
    {
        InitializeComponent();
    }

    public void Init(Session session, Action refreshDrive)
    {
        _s = session;
        _refreshDrive = refreshDrive;
        _loading = true;

        // With no company yet there is no Me, so the page names the signed-in person alone.
        Who.Text = session.Me is { } me ? $"{me.Name} · {me.Role} of {me.Company}" : session.Settings.UserName;
        // With no SyncFolder chosen, the default folder is the one shown.
        Folder.Text = "Folder: " + (session.Settings.SyncFolder ?? session.Settings.DefaultFolder);
        LetterBox.IsChecked = session.Settings.ShowDriveLetter;
        (session.Settings.Theme == "light" ? ThemeLight : session.Settings.Theme == "dark" ? ThemeDark : ThemeAuto).IsChecked = true;

        // A null site becomes empty, and the trailing slash is trimmed so the join has one slash;
        // with an empty site the path is not absolute, TryCreate fails and the link keeps whatever
        // NavigateUri it already had.
        var site = (App.Settings.SiteUrl ?? "").TrimEnd('/');
        if (Uri.TryCreate(site + "/privacy.php#connect", UriKind.Absolute, out var p)) PrivacyLink.NavigateUri = p;
        if (Uri.TryCreate(site + "/terms.php#connect", UriKind.Absolute, out var t)) TermsLink.NavigateUri = t;

        ShowDnd(session.Current?.DndUntil);

        _loading = false;
    }

    private void ShowDnd(DateTimeOffset? until)
    {
        // Only a time still in the future counts as on; a past or null time shows the off text and
        // hides the off button.
        var active = until is { } u && u > DateTimeOffset.UtcNow;
        DndStatus.Text = active
            ? $"Do Not Disturb is on until {until.Value.ToLocalTime():d MMM, h:mm tt}. A message that @mentions you still rings through."
            : "Do Not Disturb is off. A chat can also be muted on its own from its ⋮ menu; a message that @mentions you still rings through either way.";
        DndOffButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnDnd(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag picks the end time; any other tag gives null, which turns Do
        // Not Disturb off. "tomorrow" is 9:00 local time on the next day converted to UTC, and
        // "indefinite" is ten years from now.
        var tag = (string)((System.Windows.FrameworkElement)sender).Tag;
        DateTimeOffset? until = tag switch
        {
            "1"          => DateTimeOffset.UtcNow.AddHours(1),
            "8"          => DateTimeOffset.UtcNow.AddHours(8),
            "tomorrow"   => new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9)).ToUniversalTime(),
            "indefinite" => DateTimeOffset.UtcNow.AddYears(10),
            _            => null,
        };
        try
        {
            // The status uses the time the service returns, not the one asked for, and copies it
            // onto the current account so other views see it.
            var result = await _s.Chat.SetDndAsync(until);
            if (_s.Current != null) _s.Current.DndUntil = result;
            ShowDnd(result);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not do that: " + ex.Message, "TalneNia");
        }
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        // Shell execute opens the link in the default handler; a failure is silently dropped, and
        // Handled stops the hyperlink from navigating on its own.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        e.Handled = true;
    }

    private void OnTheme(object sender, RoutedEventArgs e)
    {
        // The null check also covers a Checked event raised before Init ever ran.
        if (_loading || _s == null) return;
        var theme = (string)((RadioButton)sender).Tag;
        _s.Settings.Theme = theme;
        _s.Settings.Save();
        App.ApplyTheme(theme);
    }

    private void OnLetter(object sender, RoutedEventArgs e)
    {
        _s.Settings.ShowDriveLetter = LetterBox.IsChecked == true;
        _s.Settings.Save();
        _s.ApplyDriveLetter();
        // Re-assert the drive entry now that the change has taken effect.
        _refreshDrive();
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Window.GetWindow(this), "Sign out of TalneNia on this PC? The folder stays; it stops syncing.",
                "TalneNia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        App.Settings.SignOut();
        App.ShowStart();
    }
}
