using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalneNia.App.Services;

/// <summary>
/// A small icon by the clock that keeps the app running when there are no
/// windows open, and shows messages and alerts when they arrive.
///
/// It is a NotifyIcon from Windows Forms rather than a WPF window: it has to
/// appear while no window of ours is open at all.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Action _show;

    public Tray(Action show)
    {
        _show = show;

        Icon? icon = null;
        // ProcessPath can be null. The empty path then makes extraction throw, and the stock
        // application icon is used.
        try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? ""); }
        catch (Exception) { /* fall back below */ }

        _icon = new NotifyIcon
        {
            Icon    = icon ?? SystemIcons.Application,
            Text    = "TalneNia",
            Visible = true,
        };

        // A left click on the icon, or a click on a balloon, brings the window back.
        _icon.BalloonTipClicked += (_, _) => _show();
        _icon.MouseClick += (_, e) =>
        {
            // Only a left click restores the window.
            if (e.Button == MouseButtons.Left) _show();
        };
    }

    /// A toast — shown whether or not our window is open.
    public void Notify(string title, string text)
    {
        _icon.BalloonTipTitle = title.Length > 60 ? title[..60] : title;
        // Title and text are cut to 60 and 200 characters. Empty text becomes a space because
        // ShowBalloonTip throws on empty balloon text.
        _icon.BalloonTipText  = text.Length > 200 ? text[..200] : (text.Length == 0 ? " " : text);
        _icon.BalloonTipIcon  = ToolTipIcon.Info;
        _icon.ShowBalloonTip(6000);
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area at once, not on the next
        // mouse-over.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
