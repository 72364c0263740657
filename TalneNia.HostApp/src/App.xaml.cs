using System.Windows;
using TalneNia.Host;

namespace TalneNia.HostApp;

/// <summary>
/// Starts the host's window with its icon near the clock. <c>--background</c> (the Windows Run
/// entry and the watchdog's restarts) starts it hidden; <c>--watchdog</c> runs only the helper
/// that restarts it.
/// </summary>
public partial class App : Application
{
    /// <summary>Held while the host window runs: the watchdog looks for it.</summary>
    private Mutex? _running;
    private System.Windows.Forms.NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--watchdog"))
        {
            Watchdog.Run(HostSettings.DefaultDataDir());
            Shutdown();
            return;
        }
        _running = new Mutex(true, Watchdog.HostMutex, out _);
        // Starting again after a deliberate Quit lets the watchdog work again.
        try { System.IO.File.Delete(Watchdog.QuitFlag(HostSettings.DefaultDataDir())); } catch (Exception) { }

        var window = new MainWindow();
        MainWindow = window;
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "TalneNia host",
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        _tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => window.ShowWindow());
        _tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => window.Quit());
        _tray.MouseClick += (_, m) => { if (m.Button == System.Windows.Forms.MouseButtons.Left) window.ShowWindow(); };
        _tray.BalloonTipClicked += (_, _) => window.ShowWindow();
        // The icon's text holds at most 127 characters.
        window.TrayText = text => _tray.Text = text.Length > 127 ? text[..127] : text;
        window.TrayBalloon = (title, text) => _tray.ShowBalloonTip(6000, title, text, System.Windows.Forms.ToolTipIcon.Info);

        bool background = e.Args.Contains("--background");
        window.Start(!background);
        if (!background) window.ShowWindow();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _running?.Dispose();
        base.OnExit(e);
    }
}
