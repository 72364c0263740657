/*
 * Shows the sync engine's state and the session's recent activity lines, and redraws both whenever
 * the session reports a change. Init must run first, because it stores the session that Refresh
 * and both button handlers read, and it hooks the redraw.
 */
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using TalneNia.App.Services;

namespace TalneNia.App.Views
{
    /// <summary>
    /// The Drive page: current sync status plus a record of recent activity.
    /// </summary>
    public partial class DriveView : UserControl
    {
        private Session _s;

        public DriveView()
        {
            InitializeComponent();
        }

        public void Init(Session session)
        {
            _s = session;
            // Dispatcher.Invoke runs Refresh on this control's thread, since Refresh writes to UI
            // elements.
            session.ActivityChanged += () => Dispatcher.Invoke(Refresh);
        }

        public void Refresh()
        {
            if (_s == null) return;
            var eng = _s.Engine;
            if (eng == null)
            {
                StatusTitle.Text = "Starting…";
                StatusText.Text = "";
                return;
            }

            // A non-null Paused carries the reason, which becomes the detail line.
            if (eng.Paused != null)
            {
                StatusIcon.Kind = PackIconKind.CloudAlert;
                StatusTitle.Text = "Syncing is paused";
                StatusText.Text = eng.Paused;
                ResumeButton.Visibility = Visibility.Visible;
            }
            else
            {
                StatusIcon.Kind = PackIconKind.CloudCheck;
                StatusTitle.Text = "Up to date";
                StatusText.Text = $"{eng.KnownItems} items · {eng.Root}"
                                  + (_s.DriveLetter is { } d ? $" · also drive {d}:" : "");
                ResumeButton.Visibility = Visibility.Collapsed;
            }

            string[] rows;
            // The rows are copied to an array while the list's lock is held, so the binding gets a
            // snapshot that later additions cannot change mid-enumeration.
            lock (_s.Activity) rows = _s.Activity.ToArray();
            Activity.ItemsSource = rows;
            Nothing.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            // The root is wrapped in quotes so that a path containing spaces reaches Explorer as
            // one argument.
            if (_s.Engine is not null)
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _s.Engine.Root + "\"")
                {
                    UseShellExecute = true,
                });
        }

        private void OnResume(object sender, RoutedEventArgs e)
        {
            _s.Engine?.Resume();
            // ScanAsync is started without being awaited, so Refresh runs right away rather than
            // after the scan.
            _s.Engine?.ScanAsync();
            Refresh();
        }
    }
}
