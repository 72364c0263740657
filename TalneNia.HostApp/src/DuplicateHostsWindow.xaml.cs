using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TalneNia.App.Services;
using TalneNia.Host;

namespace TalneNia.HostApp;

/// <summary>One copy of the host, on another PC of the company.</summary>
public sealed class HostCopyRow
{
    public long DeviceId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>Its addresses · when it was last heard from.</summary>
    public string Line { get; init; } = "";
}

/// <summary>
/// The company's copies of the host, which the apps connect to when this PC cannot be reached:
/// lists them, makes a code that adds one, removes one or makes one the main host, through the
/// website.
/// </summary>
public partial class DuplicateHostsWindow : Window
{
    private readonly CompanyHost _host;

    public DuplicateHostsWindow(CompanyHost host)
    {
        InitializeComponent();
        _host = host;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var reply = await _host.Api.CallAsync(new { action = "duplicate_list" });
            var copies = reply.GetProperty("duplicates").EnumerateArray().Select(d => new HostCopyRow
            {
                DeviceId = d.GetProperty("device_id").GetInt64(),
                Name = d.GetProperty("name").GetString() ?? "",
                Line = string.Join(" · ", d.GetProperty("lan_hosts").EnumerateArray().Select(a => a.GetString())
                    .Append(d.TryGetProperty("public_host", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null)
                    .Append(d.TryGetProperty("seen_ago", out var s) && s.ValueKind == JsonValueKind.Number ? Seen(s.GetInt64()) : "never seen")
                    .Where(x => !string.IsNullOrEmpty(x))),
            }).ToList();
            Copies.ItemsSource = copies;
            Note.Text = copies.Count == 0 ? "There are no copies yet." : "";
        }
        catch (Exception ex) { Note.Text = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// A host says it is here every SyncEvery (30 s), so one heard from within three of them is
    /// online.
    /// </summary>
    private static string Seen(long seconds)
        => seconds < CompanyHost.SyncEvery.TotalSeconds * 3 ? "online"
            : seconds < 7200 ? $"last seen {seconds / 60} minutes ago"
            : seconds < 172800 ? $"last seen {seconds / 3600} hours ago" : $"last seen {seconds / 86400} days ago";

    private async void OnMakeCode(object sender, RoutedEventArgs e)
    {
        MakeCode.IsEnabled = false; Error.Text = "";
        try
        {
            // The copy's account joins the company as a host.
            var reply = await _host.Api.CallAsync(new { action = "duplicate_code", role = "host" });
            Code.Text = reply.GetProperty("code").GetString();
            CodeNote.Text = $"The host on the other PC becomes a copy with this code. It works once, for the next {reply.GetProperty("expires_in_minutes").GetInt32()} minutes.";
            Code.Visibility = CodeNote.Visibility = Visibility.Visible;
            Motion.FadeIn(Code, 8, 240);
        }
        catch (Exception ex) { Error.Text = ex.Message; }
        finally { MakeCode.IsEnabled = true; }
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remove this copy? The apps stop connecting to it.",
                "TalneNia host", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await ChangeAsync("duplicate_remove", (long)((Button)sender).Tag);
    }

    private async void OnPromote(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Make this copy the company's main host? This PC becomes a copy of it.",
                "TalneNia host", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await ChangeAsync("duplicate_promote", (long)((Button)sender).Tag);
    }

    private async Task ChangeAsync(string action, long deviceId)
    {
        Error.Text = "";
        try
        {
            await _host.Api.CallAsync(new { action, device_id = deviceId });
            await LoadAsync();
        }
        catch (Exception ex) { Error.Text = ex.Message; }
    }
}
