using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using FlowDirection = System.Windows.FlowDirection;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using MaterialDesignThemes.Wpf;

namespace TalneNia.HostApp;

/// <summary>
/// Persistent background watcher. It restarts the HostApp a few seconds after it goes away,
/// unless the user quit intentionally (quit.flag) or the watchdog is turned off in host.json.
/// </summary>
public static class Watchdog
{
    // Per-user mutex names, suffixed by the WELVALIO_MUTEX_SUFFIX environment variable.
    public static string HostMutex  => $"GalleVik-{Environment.UserName}{Environment.GetEnvironmentVariable("WELVALIO_MUTEX_SUFFIX")}";
    public static string WatchMutex => $"TalneNiaHostWatchdog-{Environment.UserName}{Environment.GetEnvironmentVariable("WELVALIO_MUTEX_SUFFIX")}";

    /// <summary>
    /// Only probes for the named mutex and releases the handle at once. Any error counts as not
    /// running.
    /// </summary>
    public static bool IsRunning(string mutexName)
    {
        try
        {
            if (Mutex.TryOpenExisting(mutexName, out var m)) { m.Dispose(); return true; }
        }
        catch { }
        return false;
    }

    public static string QuitFlag(string dataDir) => System.IO.Path.Combine(dataDir, "quit.flag");
    public static string CrashFlag(string dataDir) => System.IO.Path.Combine(dataDir, "crashed.flag");

    /// <summary>Start the watchdog process if it's wanted and not already running.</summary>
    public static void EnsureWatchdog(string dataDir, bool wanted)
    {
        // A race past this check is harmless, since Run itself keeps only one watchdog per mutex
        // name.
        if (!wanted || IsRunning(WatchMutex)) return;
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, "--watchdog") { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(psi);
        }
        catch { }
    }

    // Read the opt-out from host.json (defaults to on).
    static bool WatchdogWanted(string dataDir)
    {
        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(dataDir, "host.json")));
            // A missing file, bad JSON or a non-boolean value all fall to the catch and leave the
            // watchdog on.
            return doc.RootElement.TryGetProperty("UseWatchdog", out var w) ? w.GetBoolean() : true;
        }
        catch { return true; }
    }

    public static void Run(string dataDir)
    {
        // Only the first process to create the mutex runs the loop. It holds the mutex until Run
        // returns, so a racing second watchdog exits at once.
        using var self = new Mutex(true, WatchMutex, out bool owns);
        if (!owns) return;

        int down = 0;
        while (true)
        {
            Thread.Sleep(4000);
            // Checked before the host check so a quit flag or opt-out ends the watchdog even while
            // the host runs. host.json is re-read every poll, so a change takes effect within
            // about 4 s.
            if (File.Exists(QuitFlag(dataDir)) || !WatchdogWanted(dataDir)) return;   // intentional quit / turned off
            if (IsRunning(HostMutex)) { down = 0; continue; }

            // Host is gone without having asked quit, 2 consecutive polls (should be an abnormal exit)
            if (++down < 2) continue;
            // Resetting means a host that fails to come up needs two more missed polls before the
            // next restart.
            down = 0;

            // Record the crash in a flag file.
            try { File.WriteAllText(CrashFlag(dataDir), DateTime.Now.ToString("o")); } catch { }

            try
            {
                var psi = new ProcessStartInfo(Environment.ProcessPath!, "--background") { UseShellExecute = false };
                Process.Start(psi);
            }
            catch { }
            // This wait runs even if Process.Start failed. With the two 4 s polls, restart
            // attempts for a host that never appears come about 18 s apart.
            Thread.Sleep(10000);   // give the new instance time to come up
        }
    }
}

/// <summary>
/// Animated artwork for the welcome popup, built as a Canvas of Material Design icons
/// (three people around a server) with small dots travelling from each person into the server.
/// Pure WPF, no image dependency.
/// </summary>
public static class WelcomeArt
{
    public static FrameworkElement Build()
    {
        var canvas = new Canvas { Width = 420, Height = 150, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 18) };

        // A travelling dot: fades in at a person, glides into the server, fades out — then loops forever.
        void Dot(double fromX, double fromY, TimeSpan delay)
        {
            // 203 = server centre 210 minus the dot's half-width 7, so the dot ends centred on the
            // server.
            var toX = 203;
            var dot = new Ellipse { Width = 14, Height = 14, Fill = (System.Windows.Media.Brush)Application.Current.FindResource("MaterialDesign.Brush.Primary"), Opacity = 0 };
            Canvas.SetLeft(dot, fromX - 7); Canvas.SetTop(dot, fromY - 7); canvas.Children.Add(dot);
            var move = TimeSpan.FromMilliseconds(1400);
            var ax = new DoubleAnimation(fromX - 7, toX, move) { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            // 74 = server centre 81 (peopleY - 10) minus 7.
            var ay = new DoubleAnimation(fromY - 7, 74, move) { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            // Shares the move's 1400 ms. The fade-in takes the first 15% (210 ms) and the fade-out
            // the last 25% (350 ms).
            var fade = new DoubleAnimationUsingKeyFrames { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever, Duration = move };
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.15)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.75)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.LeftProperty, ax); dot.BeginAnimation(Canvas.TopProperty, ay); dot.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        var white = Brushes.White;
        var blue = (System.Windows.Media.Brush)Application.Current.FindResource("MaterialDesign.Brush.Primary");
        var blueLight = (System.Windows.Media.Brush)Application.Current.FindResource("MaterialDesign.Brush.Primary.Light");

        // Two people at the sides, one above, and the server in the middle.
        double peopleY = 91;
        double leftX = 60, rightX = 360, hostX = 210, headY = 25;
        canvas.Children.Add(IconCard(leftX, peopleY, "AccountOutline", 44, blue, blueLight));
        canvas.Children.Add(IconCard(hostX, headY, "AccountOutline", 44, blue, blueLight));
        canvas.Children.Add(IconCard(rightX, peopleY, "AccountOutline", 44, blue, blueLight));
        // Raised 10 above the people row and larger (70) than the 44 px people cards.
        canvas.Children.Add(IconCard(hostX, peopleY - 10, "ServerNetwork", 70, white, blue));

        // The 0/450/900 ms delays stagger the three dots. Each then loops on its own 1400 ms
        // cycle.
        Dot(leftX, peopleY, TimeSpan.Zero);
        Dot(hostX, headY, TimeSpan.FromMilliseconds(450));
        Dot(rightX, peopleY, TimeSpan.FromMilliseconds(900));
        return canvas;
    }

    /// <summary>A filled, rounded square holding a centred Material icon, placed with its
    /// centre at (x,y) — reused for both the server and the people.</summary>
    internal static FrameworkElement IconCard(double x, double y, string icon, double size, System.Windows.Media.Brush fore, System.Windows.Media.Brush back)
    {
        var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.32), Background = back };
        // Enum.Parse throws for a name that is not a PackIconKind.
        b.Child = new PackIcon { Kind = Enum.Parse<PackIconKind>(icon), Width = size * 0.55, Height = size * 0.55, Foreground = fore, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Canvas.SetLeft(b, x - size / 2); Canvas.SetTop(b, y - size / 2);
        return b;
    }
}
