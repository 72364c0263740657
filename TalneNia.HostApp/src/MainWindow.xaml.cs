/*
 * Runs the host's one window. At start it loads settings and applies overrides from environment
 * variables. When no signed-in company is stored, it runs a first-run wizard. It then starts a
 * CompanyHost, and a three-second timer copies that host's roster, chat and remote counts into the
 * running page. Handlers share _settings and _host: most need Start to have loaded _settings
 * first, and many return early while _host is null. When a password is set, a lock page and a
 * password prompt guard the window, quitting and storage moves. Closing the window only hides it
 * unless Quit has set _quitting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalneNia.App.Services;
using TalneNia.Engine;
using TalneNia.Host;

namespace TalneNia.HostApp;

/// <summary>One person on the People page.</summary>
public sealed class PersonRow
{
    /// <summary>
    /// Roster user id for this row; RefreshPeople copies it from each roster entry when it rebuilds
    /// the list.
    /// </summary>
    public long UserId { get; init; }
    /// <summary>
    /// Display name from the roster; RefreshPeople adds " (you)" when the row is the signed-in
    /// user.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>Designation · department · role · online or offline.</summary>
    public string Line { get; init; } = "";
    /// <summary>
    /// Snapshot of the chat service's online check taken when the list was built, so it can lag by
    /// up to one refresh tick of three seconds.
    /// </summary>
    public bool Online { get; init; }
    /// <summary>
    /// False for the owner and for the signed-in user, so neither can be offered for removal in
    /// this list.
    /// </summary>
    public bool CanRemove { get; init; }
}

/// <summary>The host's front page. Three states: first-run setup, running, and failed to start.</summary>
public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Per-user Windows Run key under HKEY_CURRENT_USER; Windows starts every program listed there
    /// when the user signs in. AutoStartIsOn and SetAutoStart read and write it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Name of the value under RunKey. AutoStartIsOn treats autostart as on whenever this value
    /// exists, whatever it holds.
    /// </summary>
    private const string RunValue = "TalneNiaHost";

    /// <summary>
    /// Rotating hints for the running page. RunAsync picks a starting index from the tick count,
    /// and OnNextTip steps through them and wraps around at the end.
    /// </summary>
    private static readonly string[] Tips =
    {
        "Leave this PC switched on. Your company can only chat and open files while the host is running.",
        "Closing this window does not stop the host: it keeps running from the icon near the clock.",
        "Set a password in “Keep it safe” so nobody who sits at this PC can change things or quit the host.",
        "Move the storage to a drive with lots of free space before the company starts sharing big files.",
        "People who are away from the office need nothing on your router: the website introduces them and the apps connect directly.",
        "Use “Invite someone” and give the code to the person. They need a WELVALIO-FileSync account, and the code works only once.",
        "The helper that restarts the host keeps working even if this window is closed. Choose Quit on purpose to stop both.",
        "A web browser can open the company too: press “Open in browser” and sign in with your own account.",
        "Calls go straight between people, so they do not use this PC's internet connection unless you choose otherwise.",
    };

    /// <summary>
    /// Refreshes the people list and status lines every three seconds. RunAsync starts it only
    /// after the host has started, and a storage move stops it while the host is down.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Every fifteen seconds, re-runs the watchdog check so the restart helper is set up again if
    /// it has gone. It is started only when the environment does not suppress autostart.
    /// </summary>
    private readonly DispatcherTimer _guard = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Assigned by Start. Code that can run before Start, such as the constructor's handlers and
    /// ShowWindow, reads it with ?. or a null check.
    /// </summary>
    private HostSettings _settings = null!;
    /// <summary>
    /// Null until RunAsync constructs a host, and set back to null while a storage move has
    /// disposed the old one.
    /// </summary>
    private CompanyHost? _host;
    /// <summary>
    /// Set just before shutdown so OnClosing lets the window close instead of hiding it.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// True after the right password is typed. When a password exists, it is cleared on minimize,
    /// on hide and on a background start, so the next ShowWindow shows the lock page.
    /// </summary>
    private bool _unlocked;
    /// <summary>
    /// Makes the "still running" tray balloon appear only the first time the window is hidden in
    /// this process.
    /// </summary>
    private bool _toldAboutTray;
    /// <summary>
    /// Index into Tips of the hint now shown.
    /// </summary>
    private int _tip;

    /// <summary>
    /// Hook for the tray icon's owner. The default does nothing, so the window also works with no
    /// tray attached. RefreshPeople passes the tooltip line on each refresh.
    /// </summary>
    public Action<string> TrayText { get; set; } = _ => { };
    /// <summary>
    /// Shows a tray notification from a title and a message. It is used on the first hide and after
    /// a restart that follows a crash.
    /// </summary>
    public Action<string, string> TrayBalloon { get; set; } = (_, _) => { };

    public MainWindow()
    {
        InitializeComponent();
        // DispatcherTimer ticks run on the UI thread, so RefreshPeople can update controls
        // directly.
        _tick.Tick += (_, _) => RefreshPeople();
        _guard.Tick += (_, _) =>
        {
            // The null check covers a tick that comes before Start. The current UseWatchdog value
            // is read on every tick, so a change made in OnWatchdog applies on the next tick.
            if (_settings is not null) Watchdog.EnsureWatchdog(_settings.DataDir, _settings.UseWatchdog);
        };
        // Minimizing locks the window again when a password is set, so the next ShowWindow asks
        // for it.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized && _settings?.HasPassword == true) _unlocked = false; };
    }

    /// <summary>Show the host's own window (it opens by itself on first run).</summary>
    public void ShowWindow()
    {
        // The lock page appears only when a password exists and has not been typed since the last
        // lock. The box and the error are cleared so an earlier attempt does not stay on screen.
        if (_settings?.HasPassword == true && !_unlocked) { LockPage.Visibility = Visibility.Visible; UnlockPassword.Clear(); UnlockError.Text = ""; }
        // Show, restore and then activate, so a window that was hidden to the tray or minimized
        // comes back in front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Focus is set after Show, once the box is part of a visible window, so typing can start
        // at once.
        if (LockPage.Visibility == Visibility.Visible) UnlockPassword.Focus();
        // Fades in the root content. If Content is not a UIElement, it falls back to the window
        // itself.
        Motion.FadeIn(Content as UIElement ?? this, 10, 220);
    }

    private void HideToTray()
    {
        // Hiding locks the window again when a password is set, just like minimizing.
        if (_settings?.HasPassword == true) _unlocked = false;
        Hide();
        // The explanation that the host keeps running is shown once; after that, hiding is silent.
        if (!_toldAboutTray)
        {
            _toldAboutTray = true;
            TrayBalloon("TalneNia host is still running",
                "Your company stays online. Open it again from the icon near the clock.");
        }
    }

    private void OnHide(object sender, RoutedEventArgs e) => HideToTray();

    public void Quit(bool askPassword = true)
    {
        // Dispatcher.Invoke runs the body on the UI thread, so Quit can be called from the tray or
        // from other code paths.
        Dispatcher.Invoke(async () =>
        {
            // With a password set and askPassword true, a wrong or cancelled prompt returns here
            // and the host keeps running.
            if (askPassword && _settings?.HasPassword == true && !AskPassword("Quit the host", "Type the password to stop the host."))
                return;
            // Set before anything closes, so OnClosing lets the window close during shutdown.
            _quitting = true;
            // Writes the current time in round-trip format to the quit flag file whose path
            // Watchdog.QuitFlag gives. It uses the default data folder if settings were never
            // loaded. A write failure is ignored so quitting goes on.
            try { System.IO.File.WriteAllText(Watchdog.QuitFlag(_settings?.DataDir ?? HostSettings.DefaultDataDir()), DateTime.Now.ToString("o")); } catch (Exception) { }
            // The host is disposed and awaited before Shutdown, so it stops while the application
            // is still running.
            if (_host is not null) await _host.DisposeAsync();
            Application.Current.Shutdown();
        });
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // During Quit the close goes through. Otherwise it is cancelled and the window is only
        // hidden, so the host keeps serving.
        if (_quitting) return;
        e.Cancel = true;
        HideToTray();
    }

    private void OnQuit(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first; Quit then also asks for the password when one is set.
        if (MessageBox.Show(this, "If you quit, nobody can chat or reach the company's files until TalneNia host is started again on this PC. Quit?",
                "TalneNia host", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            Quit();
    }

    /// <summary>
    /// Pressing Enter in the unlock box works like the unlock button.
    /// </summary>
    private void OnUnlockKey(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) OnUnlock(sender, e); }

    private void OnUnlock(object sender, RoutedEventArgs e)
    {
        // The right password unlocks the window until the next minimize or hide. In both outcomes
        // the box is cleared so the typed text does not remain.
        if (_settings.CheckPassword(UnlockPassword.Password))
        { _unlocked = true; LockPage.Visibility = Visibility.Collapsed; UnlockPassword.Clear(); Motion.FadeIn(RunPage, 10, 240); }
        else
        { UnlockError.Text = "That is not the password."; UnlockPassword.Clear(); }
    }

    /// <summary>Ask the password before changing things, when one is set. False means it was refused.</summary>
    private bool AskPassword(string title, string text)
    {
        // With no settings loaded or no password set, there is nothing to check, so the action is
        // allowed.
        if (_settings is null || !_settings.HasPassword) return true;
        var box = new PasswordBox { Style = (Style)FindResource("MaterialDesignOutlinedPasswordBox"), Margin = new Thickness(0, 12, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(box, "Password");
        var error = new TextBlock { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x30, 0x25)), MinHeight = 20, Margin = new Thickness(0, 6, 0, 0) };
        // IsDefault makes Enter press OK, and IsCancel makes Escape close the dialog with result
        // still false.
        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, Style = (Style)FindResource("MaterialDesignRaisedButton") };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("MaterialDesignOutlinedButton") };
        var dialog = new Window
        {
            Title = title, Width = 400, SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)FindResource("MaterialDesign.Brush.Background"),
            Foreground = (System.Windows.Media.Brush)FindResource("MaterialDesign.Brush.Foreground"),
            FontFamily = FontFamily,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = title, FontSize = 20, FontWeight = System.Windows.FontWeights.SemiBold },
                    new TextBlock { Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) },
                    box, error,
                    new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        Margin = new Thickness(0, 8, 0, 0), Children = { cancel, ok } },
                },
            },
        };
        // Owner and centring on this window apply only when it is visible. When called from the
        // tray, the dialog stays top-most and centred on the screen.
        if (IsVisible) { dialog.Owner = this; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // Stays false unless OK is pressed with the right password, so closing the dialog any
        // other way counts as a refusal.
        bool result = false;
        ok.Click += (_, _) =>
        {
            // A wrong password keeps the dialog open, shows the error and empties the box for
            // another try.
            if (_settings.CheckPassword(box.Password)) { result = true; dialog.Close(); }
            else { error.Text = "That is not the password."; box.Clear(); }
        };
        // Focus is set on Loaded, when the box exists on screen, so the user can type straight
        // away.
        dialog.Loaded += (_, _) => box.Focus();
        // ShowDialog blocks until the dialog closes, so result is final when it is returned.
        dialog.ShowDialog();
        return result;
    }

    private void ShowPasswordState()
    {
        // Updates the status text and both buttons from HasPassword. It is called after each
        // password change and when the host starts.
        PasswordState.Text = _settings.HasPassword
            ? "A password protects this window."
            : "No password: anybody at this PC can open this window.";
        SetPasswordButton.Content = _settings.HasPassword ? "Change the password" : "Set a password";
        RemovePasswordButton.Visibility = _settings.HasPassword ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSetPassword(object sender, RoutedEventArgs e)
    {
        // Changing an existing password first needs the current one; setting the first password
        // does not.
        if (_settings.HasPassword && !AskPassword("Change the password", "First type the password you have now.")) return;
        var first = new PasswordBox { Style = (Style)FindResource("MaterialDesignOutlinedPasswordBox"), Margin = new Thickness(0, 12, 0, 0) };
        var second = new PasswordBox { Style = (Style)FindResource("MaterialDesignOutlinedPasswordBox"), Margin = new Thickness(0, 12, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(first, "New password");
        MaterialDesignThemes.Wpf.HintAssist.SetHint(second, "Type it again");
        var error = new TextBlock { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x30, 0x25)), MinHeight = 20, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        var save = new Button { Content = "Save", MinWidth = 90, IsDefault = true, Style = (Style)FindResource("MaterialDesignRaisedButton") };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("MaterialDesignOutlinedButton") };
        var dialog = new Window
        {
            Title = "Password", Width = 400, SizeToContent = System.Windows.SizeToContent.Height, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)FindResource("MaterialDesign.Brush.Background"),
            Foreground = (System.Windows.Media.Brush)FindResource("MaterialDesign.Brush.Foreground"),
            FontFamily = FontFamily,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = "Choose a password", FontSize = 20, FontWeight = System.Windows.FontWeights.SemiBold },
                    new TextBlock { Text = "Keep it somewhere safe. If you forget it you will have to remove the host's settings file to get in.", Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) },
                    first, second, error,
                    new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        Margin = new Thickness(0, 8, 0, 0), Children = { cancel, save } },
                },
            },
        };
        save.Click += (_, _) =>
        {
            // The new password needs at least 4 characters, so "abc" is refused. Length is checked
            // before the two boxes are compared.
            if (first.Password.Length < 4) { error.Text = "Use at least 4 characters."; return; }
            if (first.Password != second.Password) { error.Text = "The two do not match."; return; }
            // Saving also marks the window unlocked, so it does not lock the user out right after
            // they chose the password.
            _settings.SetPassword(first.Password);
            _unlocked = true;
            dialog.Close();
        };
        // ShowPasswordState runs after the dialog closes, whether the password was saved or the
        // dialog was cancelled.
        dialog.ShowDialog();
        ShowPasswordState();
    }

    private void OnRemovePassword(object sender, RoutedEventArgs e)
    {
        // Removing needs the current password. An empty string passed to SetPassword is how this
        // window clears it.
        if (!AskPassword("Remove the password", "Type the password to remove it.")) return;
        _settings.SetPassword("");
        ShowPasswordState();
    }

    public async void Start(bool foreground)
    {
        // Settings are loaded first because every later step reads _settings.
        _settings = HostSettings.Load();
        // Environment variables can override the website address and the port for this run. An
        // empty site value or a port that does not parse as an int is ignored.
        string? siteOverride = Environment.GetEnvironmentVariable("WELVALIO_SITE");
        if (siteOverride is { Length: > 0 }) _settings.SiteUrl = siteOverride;
        if (int.TryParse(Environment.GetEnvironmentVariable("WELVALIO_PORT"), out int portOverride)) _settings.Port = portOverride;

        // Setup is needed when no one is signed in or no company id is stored.
        if (!_settings.SignedIn || _settings.CompanyId == 0)
        {
            // Test hook: run the setup path without clicking.
            string? testEmail = Environment.GetEnvironmentVariable("WELVALIO_TEST_EMAIL");
            // With the test email set, the setup page is filled from environment values and
            // OnSetup runs at once, skipping the wizard. A missing password becomes empty, and a
            // missing company becomes "Test Company".
            if (testEmail is { Length: > 0 })
            {
                SetupPage.Visibility = Visibility.Visible; RunPage.Visibility = Visibility.Collapsed;
                ShowWindow();
                Email.Text = testEmail;
                Password.Password = Environment.GetEnvironmentVariable("WELVALIO_TEST_PASSWORD") ?? "";
                Company.Text = Environment.GetEnvironmentVariable("WELVALIO_TEST_COMPANY") ?? "Test Company";
                OnSetup(this, new RoutedEventArgs());
                // Returns here because OnSetup starts the host itself through RunAsync.
                return;
            }
            // A cancelled or failed wizard shuts the app down. _quitting is set first so the close
            // is not turned into a hide.
            if (!RunWizard())
            {
                _quitting = true;
                Application.Current.Shutdown();
                return;
            }
        }
        await RunAsync();
        // A background start with a password set leaves the window locked, so the first ShowWindow
        // shows the lock page.
        if (!foreground && _settings.HasPassword)
            _unlocked = false;
    }

    private async void OnSetup(object sender, RoutedEventArgs e)
    {
        // The button is disabled while signing in so it cannot be pressed twice; finally enables
        // it again even after an error.
        SetupGo.IsEnabled = false; SetupError.Text = "";
        try
        {
            // Company name and email are trimmed; the password is passed exactly as typed.
            await SignInAndCreateAsync(Company.Text.Trim(), Email.Text.Trim(), Password.Password);
            await RunAsync();
        }
        catch (Exception ex)
        {
            // Any failure from sign-in, company creation or starting the host is shown on the
            // setup page as friendly text.
            SetupError.Text = FriendlyError(ex);
        }
        finally { SetupGo.IsEnabled = true; }
    }

    /// <summary>
    /// A website error keeps its own message. An HttpRequestException, meaning the site could not
    /// be reached, gets a fixed hint about the connection. Anything else shows its message.
    /// </summary>
    private static string FriendlyError(Exception ex)
        => ex is WebsiteException ? ex.Message
            : ex is System.Net.Http.HttpRequestException ? "The website could not be reached. Check this PC's internet connection."
            : ex.Message;

    private async Task SignInAndCreateAsync(string company, string email, string password)
    {
        // An empty name fails before any network call, and the message is shown to the user like a
        // website error.
        if (company.Length == 0) throw new InvalidOperationException("Give the company a name.");
        // WebsiteApi is given _settings. Login comes before company creation, and settings are
        // saved only after both calls succeed.
        var api = new WebsiteApi(_settings);
        await api.LoginAsync(email, password);
        await api.CreateCompanyAsync(company);
        _settings.Save();
    }

    /// <summary>First run: a five-step wizard. True when the host has a company and can start.</summary>
    private bool RunWizard()
    {
        // The storage box starts from the saved storage root, or from the data folder when no root
        // is set.
        string defaultStorage = _settings.StorageRoot.Length > 0 ? _settings.StorageRoot : _settings.DataDir;
        var storageBox = new TextBox { Text = defaultStorage, Style = (Style)FindResource("MaterialDesignOutlinedTextBox") };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(storageBox, "Folder for chat files and the drive");
        var space = new TextBlock { Opacity = 0.7, FontSize = 13, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        void ShowSpace()
        {
            try
            {
                // Free space is read for the drive at the root of the typed path; for example,
                // "D:\Shared" reads drive D:\. Any path that cannot be resolved just blanks the
                // line.
                var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(storageBox.Text))!);
                space.Text = $"{drive.Name} has {Size(drive.AvailableFreeSpace)} free of {Size(drive.TotalSize)}.";
            }
            catch (Exception) { space.Text = ""; }
        }
        // The space line is recomputed on each change to the box, and once now for the starting
        // text.
        storageBox.TextChanged += (_, _) => ShowSpace();
        ShowSpace();
        var browse = new Button { Content = "Browse…", Margin = new Thickness(10, 0, 0, 0), Height = 40,
            Style = (Style)FindResource("MaterialDesignOutlinedButton") };
        browse.Click += (_, _) =>
        {
            // Windows Forms folder picker that opens at the typed path; the box changes only when
            // the user presses OK.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose where the host keeps files",
                UseDescriptionForTitle = true,
                SelectedPath = storageBox.Text,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) storageBox.Text = dialog.SelectedPath;
        };
        var storageRow = new DockPanel();
        // Browse is docked right and added before the box. As the last child, the box fills the
        // width that is left.
        DockPanel.SetDock(browse, Dock.Right);
        storageRow.Children.Add(browse);
        storageRow.Children.Add(storageBox);

        var company = new TextBox { Style = (Style)FindResource("MaterialDesignOutlinedTextBox"), Margin = new Thickness(0, 4, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(company, "Company name (a new one, or one you registered on the website)");
        var email = new TextBox { Style = (Style)FindResource("MaterialDesignOutlinedTextBox"), Margin = new Thickness(0, 14, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(email, "Owner's email (the WELVALIO-FileSync account)");
        var pass = new PasswordBox { Style = (Style)FindResource("MaterialDesignOutlinedPasswordBox"), Margin = new Thickness(0, 14, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(pass, "Password");
        var windowPassword = new PasswordBox { Style = (Style)FindResource("MaterialDesignOutlinedPasswordBox"), Margin = new Thickness(0, 4, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(windowPassword, "A password for this window (optional)");
        var windowPasswordAgain = new PasswordBox { Style = (Style)FindResource("MaterialDesignOutlinedPasswordBox"), Margin = new Thickness(0, 14, 0, 0) };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(windowPasswordAgain, "Type it again");

        // Both options default to on. Their values reach settings only after the wizard finishes.
        var autostart = new CheckBox { Content = "Start with Windows", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        var watchdog = new CheckBox { Content = "Restart the host by itself if it crashes or is closed by mistake", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };

        // Five steps; each Validate returns null to accept the step or a message to show to the
        // user.
        var steps = new System.Collections.Generic.List<TalneNia.App.Views.WizardStep>
        {
            new()
            {
                Title = "Welcome",
                Subtitle = "This PC is going to be your company's home for chat, calls and files.",
                Icon = "ServerNetwork",
                Body = new StackPanel
                {
                    Children =
                    {
                        WelcomeArt.Build(),
                        TalneNia.App.Views.WizardWindow.Tip("Server", "One PC holds everything", "Messages and files stay on this PC, not on a public server. People connect to it with the TalneNia apps."),
                        TalneNia.App.Views.WizardWindow.Tip("Power", "It needs to stay on", "When this PC is off, nobody can chat or open files. A small helper restarts the host if it stops by accident."),
                        TalneNia.App.Views.WizardWindow.Tip("AccountMultiple", "Invite people when you are done", "After this walk-through you get a code to give to each person."),
                    },
                },
            },
            new()
            {
                Title = "Storage",
                Subtitle = "Where should chat files and the company drive be kept?",
                Icon = "Harddisk",
                Body = new StackPanel
                {
                    Children =
                    {
                        TalneNia.App.Views.WizardWindow.Paragraph("Files are encrypted on the disk. Pick a drive with plenty of free space; you can move it later.", 0.8),
                        storageRow,
                        space,
                    },
                },
                Validate = () =>
                {
                    try
                    {
                        // The folder is created now, so a path that cannot be used fails at this
                        // step. Choosing the data folder itself stores an empty root, matching the
                        // default used for the box above.
                        string path = System.IO.Path.GetFullPath(storageBox.Text.Trim());
                        System.IO.Directory.CreateDirectory(path);
                        _settings.StorageRoot = System.IO.Path.GetFullPath(path) == System.IO.Path.GetFullPath(_settings.DataDir) ? "" : path;
                        return Task.FromResult<string?>(null);
                    }
                    catch (Exception ex) { return Task.FromResult<string?>("That folder cannot be used: " + ex.Message); }
                },
            },
            new()
            {
                Title = "Your company",
                Subtitle = "Sign in with the WELVALIO-FileSync account of the company's owner.",
                Icon = "Domain",
                Body = new StackPanel { Children = { company, email, pass } },
                Validate = async () =>
                {
                    try
                    {
                        // Sign-in and company creation happen at this step, so getting past it
                        // means the account and the company exist. Errors come back as the step's
                        // message.
                        await SignInAndCreateAsync(company.Text.Trim(), email.Text.Trim(), pass.Password);
                        return null;
                    }
                    catch (Exception ex) { return FriendlyError(ex); }
                },
            },
            new()
            {
                Title = "Keep it safe",
                Subtitle = "Optional: a password for this window.",
                Icon = "ShieldLock",
                CanSkip = true,
                Body = new StackPanel
                {
                    Children =
                    {
                        TalneNia.App.Views.WizardWindow.Paragraph("With a password, nobody who sits at this PC can open this window, change settings or quit the host. Chats keep working either way.", 0.8),
                        windowPassword, windowPasswordAgain,
                    },
                },
                Validate = () =>
                {
                    // Both boxes empty means no window password. Otherwise it needs at least 4
                    // characters and a match, and then it is stored at once.
                    if (windowPassword.Password.Length == 0 && windowPasswordAgain.Password.Length == 0) return Task.FromResult<string?>(null);
                    if (windowPassword.Password.Length < 4) return Task.FromResult<string?>("Use at least 4 characters, or press Skip.");
                    if (windowPassword.Password != windowPasswordAgain.Password) return Task.FromResult<string?>("The two do not match.");
                    _settings.SetPassword(windowPassword.Password);
                    return Task.FromResult<string?>(null);
                },
            },
            new()
            {
                Title = "Staying online",
                Subtitle = "Almost done.",
                Icon = "RocketLaunch",
                NextText = "Start hosting",
                Body = new StackPanel
                {
                    Children =
                    {
                        TalneNia.App.Views.WizardWindow.Paragraph("These are on by default so the company is available whenever this PC is.", 0.8),
                        autostart,
                        watchdog,
                        TalneNia.App.Views.WizardWindow.Tip("BellRing", "It lives near the clock", "Closing the window only hides it. The icon near the clock opens it again."),
                        TalneNia.App.Views.WizardWindow.Tip("AccountPlus", "Invite your people", "Press “Invite someone” on the next screen and give them the code."),
                    },
                },
            },
        };
        var wizard = new TalneNia.App.Views.WizardWindow("TalneNia host", steps, "pack://application:,,,/Assets/logo.png");
        // The wizard is modal, so the code below runs only after it closes.
        wizard.ShowDialog();
        // Success needs a finished wizard plus a signed-in company with an id. Closing the wizard
        // early therefore returns false and leads to shutdown.
        if (!wizard.Finished || !_settings.SignedIn || _settings.CompanyId == 0) return false;
        // Autostart, watchdog and the onboarding flag are saved together. RunAsync later writes
        // the autostart choice to the registry.
        _settings.StartWithWindows = autostart.IsChecked == true;
        _settings.UseWatchdog = watchdog.IsChecked == true;
        _settings.OnboardingDone = true;
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Uses binary units: 1L&lt;&lt;40 for TB, 1L&lt;&lt;30 for GB and 1L&lt;&lt;20 for MB. For
    /// example, 1,610,612,736 bytes prints "1.5 GB", and 524,288,000 bytes is under 1L&lt;&lt;30,
    /// so it prints whole megabytes: "500 MB".
    /// </summary>
    private static string Size(long bytes)
        => bytes >= 1L << 40 ? $"{bytes / (double)(1L << 40):0.0} TB"
            : bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" : $"{bytes / (double)(1L << 20):0} MB";

    private async Task RunAsync()
    {
        // Only IO, socket and invalid-operation failures become the failed-start page; any other
        // exception goes on to the caller.
        try
        {
            _host = new CompanyHost(_settings);
            await _host.StartAsync();
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            // The failed state shows the run page with an error status and title. The refresh
            // timer is not started, so no tick replaces this message.
            SetupPage.Visibility = Visibility.Collapsed; RunPage.Visibility = Visibility.Visible;
            CompanyName.Text = _settings.CompanyName;
            Status.Text = "Could not start: " + ex.Message + " (is another copy running, or the port in use?)";
            StatusDot.Fill = StatusHalo.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x30, 0x25));
            HeroTitle.Text = "The host could not start";
            return;
        }
        SetupPage.Visibility = Visibility.Collapsed; RunPage.Visibility = Visibility.Visible;
        CompanyName.Text = _settings.CompanyName;
        PublicAddress.Text = _settings.PublicAddress;
        // Selects the call-route item whose Tag equals the saved route; if none matches, nothing
        // is selected.
        foreach (ComboBoxItem item in CallRoute.Items)
            if ((string)item.Tag == _settings.CallRoute) CallRoute.SelectedItem = item;
        // The box is ticked if the Run value exists now, or if settings ask for autostart and the
        // no-autostart variable is unset.
        AutoStart.IsChecked = AutoStartIsOn() || (_settings.StartWithWindows && Environment.GetEnvironmentVariable("WELVALIO_NO_AUTOSTART") == null);
        WatchdogBox.IsChecked = _settings.UseWatchdog;
        ShowStorage();
        ShowGifState();
        ShowPasswordState();
        // One https address for each LAN address on the configured port, with the localhost
        // address last.
        Addresses.ItemsSource = CompanyHost.LanAddresses().Select(a => $"https://{a}:{_settings.Port}/").Append($"https://localhost:{_settings.Port}/").ToList();
        // Writes the Run value when settings want autostart and it is missing, unless the
        // environment suppresses autostart.
        if (_settings.StartWithWindows && !AutoStartIsOn() && Environment.GetEnvironmentVariable("WELVALIO_NO_AUTOSTART") == null)
            SetAutoStart(true);
        // Masking with int.MaxValue clears the sign bit, since TickCount turns negative after
        // about 24.9 days of uptime. This keeps the index between 0 and Tips.Length - 1.
        _tip = (Environment.TickCount & int.MaxValue) % Tips.Length;
        TipText.Text = Tips[_tip];
        PulseStatus();
        RefreshPeople();
        _tick.Start();
        // The same variable that suppresses autostart also keeps the watchdog check and its timer
        // off.
        if (Environment.GetEnvironmentVariable("WELVALIO_NO_AUTOSTART") == null)
        {
            Watchdog.EnsureWatchdog(_settings.DataDir, _settings.UseWatchdog);
            _guard.Start();
        }
        // Say what happened
        if (System.IO.File.Exists(Watchdog.CrashFlag(_settings.DataDir)))
        {
            try { System.IO.File.Delete(Watchdog.CrashFlag(_settings.DataDir)); } catch (Exception) { }
            TrayBalloon("TalneNia host restarted", "It had stopped, and the helper started it again.");
        }
        // When a screenshot file is named, the window creates an invite and waits 2.5 seconds for
        // it to show. It then saves the window as a PNG and quits without asking for the password.
        string? shot = Environment.GetEnvironmentVariable("WELVALIO_SHOT_FILE");
        if (shot is { Length: > 0 })
        {
            OnInvite(this, new RoutedEventArgs());
            await Task.Delay(2500);
            // The bitmap uses the window's actual size at 96 DPI, and the content is rendered into
            // it.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render((System.Windows.Media.Visual)Content);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var stream = System.IO.File.Create(shot);
            png.Save(stream);
            Quit(askPassword: false);
        }
    }

    /// <summary>A slow breathing glow around the green dot, so "online" reads as alive at a glance.</summary>
    private void PulseStatus()
    {
        // The halo's scale runs from 0.8 to 1.15 over 1.3 seconds, reverses and repeats forever.
        // The same animation drives X and Y so it stays round, and the 0.5, 0.5 origin makes it
        // grow from its centre.
        var scale = new System.Windows.Media.ScaleTransform(1, 1);
        StatusHalo.RenderTransformOrigin = new Point(0.5, 0.5);
        StatusHalo.RenderTransform = scale;
        var animation = new System.Windows.Media.Animation.DoubleAnimation(0.8, 1.15, TimeSpan.FromMilliseconds(1300))
        {
            AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase(),
        };
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, animation);
    }

    private void RefreshPeople()
    {
        // Nothing to show until a host exists.
        if (_host is null) return;
        long me = _settings.UserId;
        // Counts roster members the chat service reports online. For example, 3 of 5 gives "3 of 5
        // people online", and a total of 1 uses "person".
        int online = _host.Roster.All.Count(p => _host.Chat.IsOnline(p.UserId));
        int total = _host.Roster.All.Count;
        HeroTitle.Text = "Your company is online";
        Status.Text = $"{online} of {total} {(total == 1 ? "person" : "people")} online right now · serving on port {_host.Server.Port}";
        // When Remote is null, both counts show 0.
        AwayStatus.Text = $"Connected from outside the office right now: {_host.Remote?.Connected ?? 0}   ·   waiting lines (relays) open: {_host.Remote?.RelaysAlive ?? 0}";
        TrayText($"TalneNia host: {_settings.CompanyName} ({online} online)");
        var details = _host.Chat.Store.AllDetails();
        // The owner comes first, then admins, then everyone else, and each group is sorted by
        // name.
        People.ItemsSource = _host.Roster.All
            .OrderBy(p => p.Role == "owner" ? 0 : p.Role == "admin" ? 1 : 2).ThenBy(p => p.Name)
            .Select(p => new PersonRow
            {
                UserId = p.UserId,
                Name = p.Name + (p.UserId == me ? " (you)" : ""),
                Line = string.Join(" · ", new[] { details.GetValueOrDefault(p.UserId)?.Designation, details.GetValueOrDefault(p.UserId)?.Department,
                    p.Role == "owner" ? "Owner" : p.Role == "admin" ? "Admin" : null,
                    _host.Chat.IsOnline(p.UserId) ? "online" : "offline" }.Where(x => !string.IsNullOrEmpty(x))),
                Online = _host.Chat.IsOnline(p.UserId),
                CanRemove = p.Role != "owner" && p.UserId != me,
            }).ToList();
    }

    private void ShowStorage()
    {
        // The folder line shows StorageBase; the drive figures come from the drive that holds it.
        Folder.Text = _settings.StorageBase;
        try
        {
            var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(_settings.StorageBase))!);
            long used = drive.TotalSize - drive.AvailableFreeSpace;
            // The bar shows percent used. For example, 1000 GB total with 250 GB free gives 75. A
            // zero total shows 0 instead of dividing by zero.
            DiskBar.Value = drive.TotalSize == 0 ? 0 : used * 100.0 / drive.TotalSize;
            DiskText.Text = $"{drive.Name} has {Size(drive.AvailableFreeSpace)} free of {Size(drive.TotalSize)}.";
        }
        catch (Exception) { DiskText.Text = ""; }
    }

    private void OnHostNav(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before the page fields are assigned;
        // this check skips those calls.
        if (PageOverview is null) return;
        string tag = (string)((RadioButton)sender).Tag;
        var pages = new[] { ("overview", PageOverview), ("people", PagePeople), ("connection", PageConnection), ("storage", PageStorage), ("security", PageSecurity), ("online", PageOnline) };
        // Shows only the page whose name equals the button's Tag; the Tag must be one of these six
        // names.
        foreach (var (name, panel) in pages) panel.Visibility = name == tag ? Visibility.Visible : Visibility.Collapsed;
        PageScroll.ScrollToTop();
        Motion.FadeIn(pages.First(p => p.Item1 == tag).Item2, 12, 260);
        // Storage figures are read again each time that page is opened.
        if (tag == "storage") ShowStorage();
    }

    private void OnNextTip(object sender, RoutedEventArgs e)
    {
        // Wraps from the last tip back to the first.
        _tip = (_tip + 1) % Tips.Length;
        TipText.Text = Tips[_tip];
        Motion.FadeIn(TipText, 6, 220);
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Copies the button's Tag text. Clipboard errors, such as another program holding the
        // clipboard, are ignored.
        try { System.Windows.Clipboard.SetText((string)((Button)sender).Tag); } catch (Exception) { }
    }

    private void OnOpenBrowser(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to Windows, which opens it in the default browser;
        // failures are ignored.
        try { Process.Start(new ProcessStartInfo($"https://localhost:{_settings.Port}/") { UseShellExecute = true }); } catch (Exception) { }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Opens the storage folder through the shell; failures are ignored.
        try { Process.Start(new ProcessStartInfo(_settings.StorageBase) { UseShellExecute = true }); } catch (Exception) { }
    }

    private async void OnSavePublic(object sender, RoutedEventArgs e)
    {
        // The trimmed address is saved. If a host is running, one sync with the website follows.
        _settings.PublicAddress = PublicAddress.Text.Trim();
        _settings.Save();
        if (_host is not null) await _host.SyncOnceAsync();
    }

    private async void OnInvite(object sender, RoutedEventArgs e)
    {
        try
        {
            // Requests a member invite with the arguments 7 and 1 and shows the returned code. Any
            // failure, including a missing host, is shown in a message box.
            Code.Text = await _host!.Api.InviteAsync("member", 7, 1);
            Code.Visibility = CodeNote.Visibility = Visibility.Visible;
            Motion.FadeIn(Code, 8, 240);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "TalneNia host"); }
    }

    /// <summary>Set one employee's details: a designation, a department, an employee ID and a company mail.</summary>
    private void OnDetails(object sender, RoutedEventArgs e)
    {
        if (_host is null) return;
        // The button's Tag must hold the person's id as a long.
        long id = (long)((Button)sender).Tag;
        var person = _host.Roster.Get(id);
        // Returns without a message if that person is no longer in the roster.
        if (person is null) return;
        var current = _host.Chat.Store.DetailsOf(id);

        var designation = Field("Designation", current.Designation);
        var department = Field("Department", current.Department);
        var employeeId = Field("Employee ID", current.EmployeeId);
        var mail = Field("Company mail", current.CompanyMail);
        MaterialDesignThemes.Wpf.HintAssist.SetHint(designation, "Designation (for example Site engineer)");
        MaterialDesignThemes.Wpf.HintAssist.SetHint(department, "Department");
        MaterialDesignThemes.Wpf.HintAssist.SetHint(employeeId, "Employee ID");
        MaterialDesignThemes.Wpf.HintAssist.SetHint(mail, "Company mail");
        var error = new TextBlock { Foreground = System.Windows.Media.Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
        var save = new Button { Content = "Save", IsDefault = true, MinWidth = 84, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84 };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = person.Name, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(new TextBlock { Text = "Shown to everybody in the company, except the employee ID, which only the person and the admins see.",
            Opacity = 0.65, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        foreach (var field in new[] { designation, department, employeeId, mail })
        {
            panel.Children.Add(field);
        }
        panel.Children.Add(error);
        panel.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
            Children = { save, cancel },
        });
        var window = new Window
        {
            Title = "Details of " + person.Name, Width = 440, SizeToContent = System.Windows.SizeToContent.Height, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = panel,
        };
        // Resource references make the dialog's colours follow the theme resources.
        window.SetResourceReference(BackgroundProperty, "MaterialDesign.Brush.Card.Background");
        window.SetResourceReference(ForegroundProperty, "MaterialDesign.Brush.Foreground");
        // Local function used for the four fields above; each field accepts at most 120
        // characters.
        TextBox Field(string hint, string value)
            => new() { Text = value, Margin = new Thickness(0, 0, 0, 10), MaxLength = 120, Style = (Style)FindResource("MaterialDesignOutlinedTextBox") };

        save.Click += (_, _) =>
        {
            // SetDetails returns null on success, or an error text that keeps the dialog open for
            // changes.
            string? bad = _host.Chat.Store.SetDetails(new PersonDetails(id, designation.Text, department.Text, employeeId.Text, mail.Text));
            if (bad is not null) { error.Text = bad; return; }
            // Setting DialogResult closes the window and makes ShowDialog return true, which
            // triggers a refresh of the list.
            window.DialogResult = true;
        };
        if (window.ShowDialog() == true) RefreshPeople();
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        long id = (long)((Button)sender).Tag;
        // Asks first. Then it removes the member through the website, syncs once, and refreshes so
        // the list shows the change.
        if (MessageBox.Show(this, "Remove this person? They lose access to the chat and the files. Their old messages stay.",
                "TalneNia host", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await _host!.Api.RemoveMemberAsync(id); await _host.SyncOnceAsync(); RefreshPeople(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "TalneNia host"); }
    }

    private void OnCallRoute(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while no host exists, such as during load, are ignored. Otherwise
        // the route is saved and applied to the running call service at once.
        if (_host is null || CallRoute.SelectedItem is not ComboBoxItem item) return;
        _settings.CallRoute = (string)item.Tag;
        _settings.Save();
        _host.Calls.Route = _settings.CallRoute;
    }

    /// <summary>
    /// Shows whether a GIF key is stored.
    /// </summary>
    private void ShowGifState() => GifState.Text = _settings.HasGifKey ? "GIF search is on." : "GIF search is off (no key). Saved and Recent GIFs still work.";
    /// <summary>
    /// Blank input is ignored. After saving, the box is cleared so the key does not stay on screen.
    /// </summary>
    private void OnSaveGifKey(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(GifKeyBox.Password)) { _settings.SetGifKey(GifKeyBox.Password); GifKeyBox.Clear(); ShowGifState(); } }
    /// <summary>
    /// Storing an empty key is how removal is done here.
    /// </summary>
    private void OnRemoveGifKey(object sender, RoutedEventArgs e) { _settings.SetGifKey(""); GifKeyBox.Clear(); ShowGifState(); }

    private void OnAutoStart(object sender, RoutedEventArgs e)
    {
        // The checkbox state is saved, and then the Run value is written or deleted to match it.
        _settings.StartWithWindows = AutoStart.IsChecked == true;
        _settings.Save();
        SetAutoStart(_settings.StartWithWindows);
    }

    private void OnManageDuplicates(object sender, RoutedEventArgs e)
    {
        if (_host is null) return;
        // Modal dialog for the running host; it needs a host, so nothing opens while none exists.
        new DuplicateHostsWindow(_host) { Owner = this }.ShowDialog();
    }

    private void OnWatchdog(object sender, RoutedEventArgs e)
    {
        // Turning the watchdog on ensures it at once. Turning it off only saves the setting, and
        // the guard timer passes it on at its next tick.
        _settings.UseWatchdog = WatchdogBox.IsChecked == true;
        _settings.Save();
        if (_settings.UseWatchdog) Watchdog.EnsureWatchdog(_settings.DataDir, true);
    }

    private async void OnChangeStorage(object sender, RoutedEventArgs e)
    {
        // Needs a running host; with a password set, the current password must be typed first.
        if (_host is null) return;
        if (_settings.HasPassword && !AskPassword("Move the storage", "Type the password to move the files.")) return;
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the new folder for chat files and the drive",
            UseDescriptionForTitle = true,
            SelectedPath = _settings.StorageBase,
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Paths are compared with trailing backslashes trimmed and without regard to case; picking
        // the same folder does nothing.
        string target = System.IO.Path.GetFullPath(dialog.SelectedPath);
        string from = System.IO.Path.GetFullPath(_settings.StorageBase);
        if (string.Equals(target.TrimEnd('\\'), from.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        // A target inside the current folder is refused, for example C:\Store\New when moving from
        // C:\Store, because the folder would be moved into itself.
        if (target.StartsWith(from.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Pick a folder outside the current one.", "TalneNia host");
            return;
        }

        // Only the Files subfolder moves. The target may already have a Files folder only if that
        // folder is empty.
        string source = System.IO.Path.Combine(from, "Files");
        string destination = System.IO.Path.Combine(target, "Files");
        if (System.IO.Directory.Exists(destination) && System.IO.Directory.EnumerateFileSystemEntries(destination).Any())
        {
            MessageBox.Show(this, "That folder already has a Files folder with things in it. Pick an empty folder.", "TalneNia host");
            return;
        }
        // Size of what will move; 0 when there is no Files folder yet.
        long needed = System.IO.Directory.Exists(source) ? DirSize(source) : 0;
        try
        {
            var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(target)!);
            // Needs the data size plus 200,000,000 bytes to spare; for example, 10 GB of files
            // needs about 10.2 GB free. If the drive cannot be read, the check is skipped.
            if (drive.AvailableFreeSpace < needed + 200_000_000)
            {
                MessageBox.Show(this, $"There is not enough free space there: it needs {Size(needed)}, and {drive.Name} has {Size(drive.AvailableFreeSpace)} free.", "TalneNia host");
                return;
            }
        }
        catch (Exception) { }

        if (MessageBox.Show(this, $"The host will stop for a short while, move {Size(needed)} of files to\n{target}\nand then start again. People are disconnected meanwhile. Continue?",
                "TalneNia host", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The button is disabled and the refresh timer stopped before the host is torn down, so no
        // tick reads the host while it is being disposed.
        ChangeStorage.IsEnabled = false; MoveNote.Visibility = Visibility.Visible;
        MoveNote.Text = "Stopping the host…";
        _tick.Stop();
        try
        {
            await _host.DisposeAsync();
            // Cleared right after disposal. The catch block below checks for a null host to tell
            // whether the host is down.
            _host = null;
            MoveNote.Text = "Moving the files… this can take a while for big drives.";
            // The move runs on a worker thread so the window stays responsive during long copies.
            await Task.Run(() => MoveFolder(source, destination));
            // As in the wizard, a target equal to the data folder is stored as an empty root.
            _settings.StorageRoot = target == System.IO.Path.GetFullPath(_settings.DataDir) ? "" : target;
            _settings.Save();
            MoveNote.Text = "Starting the host again…";
            await RunAsync();
            // RunAsync shows its own start failure and starts _tick again only when the host started.
            MoveNote.Text = _tick.IsEnabled ? "Done: the files are now in " + target : "The files are now in " + target + ", but the host could not start there.";
        }
        catch (Exception ex)
        {
            MoveNote.Text = "The move did not finish: " + ex.Message + " The old files were left where they were; the host starts again from there.";
            // If the old host was already stopped, start it again from the old folder.
            try { if (_host is null) await RunAsync(); } catch (Exception) { }
        }
        finally { ChangeStorage.IsEnabled = true; ShowStorage(); }
    }

    private static long DirSize(string path)
    {
        // Adds up the length of every file under the folder, including subfolders; any error gives
        // 0.
        try { return new System.IO.DirectoryInfo(path).EnumerateFiles("*", System.IO.SearchOption.AllDirectories).Sum(f => f.Length); }
        catch (Exception) { return 0; }
    }

    private static void MoveFolder(string from, string to)
    {
        // With no source folder there is nothing to move, so only the empty destination is
        // created.
        if (!System.IO.Directory.Exists(from)) { System.IO.Directory.CreateDirectory(to); return; }
        // Creates the destination's parent so the move or copy has a place to land.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
        // Directory.Move fails if the destination exists. Directory.Delete with recursive false
        // also throws on a folder that is not empty, which stops the move.
        if (System.IO.Directory.Exists(to)) System.IO.Directory.Delete(to, false);   // only if it was empty
        // On the same drive root, Directory.Move is a rename that moves everything in one step. It
        // cannot cross volumes, so other drives take the copy path below.
        if (string.Equals(System.IO.Path.GetPathRoot(from), System.IO.Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
        {
            System.IO.Directory.Move(from, to);
            return;
        }
        // Copy everything first and only then remove the old copy: if the copy fails or is stopped part way, the old folder is still complete and the host can start from it.
        try
        {
            // Directories are created first so empty ones are kept, and files are then copied by
            // relative path with overwrite.
            foreach (string dir in System.IO.Directory.EnumerateDirectories(from, "*", System.IO.SearchOption.AllDirectories))
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(to, System.IO.Path.GetRelativePath(from, dir)));
            System.IO.Directory.CreateDirectory(to);
            foreach (string file in System.IO.Directory.EnumerateFiles(from, "*", System.IO.SearchOption.AllDirectories))
                System.IO.File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetRelativePath(from, file)), true);
            // A smaller byte total at the destination counts as a failed copy.
            if (DirSize(to) < DirSize(from)) throw new System.IO.IOException("Not every file was copied.");
        }
        catch
        {
            // Removes the partial copy and rethrows the original error to the caller.
            try { System.IO.Directory.Delete(to, true); } catch (Exception) { }
            throw;
        }
        // The old folder is deleted only after the copy has passed the size check.
        System.IO.Directory.Delete(from, true);
    }

    private static bool AutoStartIsOn()
    {
        // A missing key gives null, so it reads as off.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue) is not null;
    }

    private static void SetAutoStart(bool on)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        // The value is the quoted executable path plus --background, so a path with spaces stays
        // one argument. Turning autostart off deletes the value and does not throw if it is
        // already gone.
        if (on) key.SetValue(RunValue, "\"" + Environment.ProcessPath + "\" --background");
        else key.DeleteValue(RunValue, false);
    }
}
