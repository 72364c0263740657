using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using TalneNia.App.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TalneNia.App.Views;

public partial class CallWindow : Window
{
    private readonly Session _s;
    private readonly string _convo, _title;
    private bool _ended;
    private readonly bool _video;

    public CallWindow(Session session, string convoId, string title, bool video = true)
    {
        _video = video;
        InitializeComponent();
        _s = session;
        _convo = convoId;
        _title = title;
        Title = "Call · " + title;
        Loaded += async (_, _) => await StartAsync();
        Closing += (_, _) =>
        {
            if (_ended) return;          // call already over — let them leave
            // This does not cancel the close. The call is not awaited, and CoreWebView2 is null if
            // starting failed.
            try { Web.CoreWebView2?.ExecuteScriptAsync("window.welvalioLeave && window.welvalioLeave()"); } catch (Exception) { }
        };
    }

    private async Task StartAsync()
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions();
            // Let the page play call audio without a user gesture.
            options.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required";
            // Extra launch switches can be supplied here when diagnosing a platform.
            var extraArgs = Environment.GetEnvironmentVariable("WELVALIO_WEBVIEW_ARGS");
            // Appended after the autoplay switch, so both apply.
            if (!string.IsNullOrEmpty(extraArgs)) options.AdditionalBrowserArguments += " " + extraArgs;
            // A null browser folder uses the installed runtime. The profile is kept under the
            // app's data directory.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_s.Settings.DataDir, "webview"), options);
            await Web.EnsureCoreWebView2Async(env);
            var core = Web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Grant the microphone and camera to the host, and only the host.
            core.PermissionRequested += (_, e) =>
            {
                // Only the host name is compared, not the scheme or port. A URI that does not
                // parse is denied.
                bool ours = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host == _s.HostAddress;
                // Every other permission kind is denied, even for the host.
                e.State = ours && (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                                   e.PermissionKind == CoreWebView2PermissionKind.Camera)
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            // The host's certificate is self-signed; this WebView trusts exactly
            // the key pinned on sign-in.
            core.ServerCertificateErrorDetected += (_, e) =>
                e.Action = TrustsHost(e.ServerCertificate)
                    ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                    : CoreWebView2ServerCertificateErrorAction.Cancel;
            core.WebMessageReceived += OnMessage;
            string url = $"https://{_s.HostAddress}:{_s.HostPort}/callpage.html" +
                         $"?convo={Uri.EscapeDataString(_convo)}&me={_s.Me.UserId}" +
                         $"&title={Uri.EscapeDataString(_title)}&video={(_video ? 1 : 0)}";
            core.Navigate(url);
        }
        catch (Exception e)
        {
            Message.Visibility = Visibility.Visible;
            Message.Text = e is WebView2RuntimeNotFoundException
                ? "Calls need Microsoft's WebView2 runtime, which is part of Windows 11 and recent Windows 10 updates."
                : "Could not start the call: " + e.Message;
        }
    }

    /// <summary>True when the presented certificate carries the public key
    /// pinned for the host.</summary>
    private bool TrustsHost(CoreWebView2Certificate certificate)
    {
        try
        {
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(certificate.ToPemEncoding());
            using var key = cert.GetECDsaPublicKey();
            // Compares the DER SubjectPublicKeyInfo bytes with the pinned base64 value. A
            // non-ECDSA key gives null and fails. Bad base64 throws and is caught as false.
            return key != null && key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(
                Convert.FromBase64String(_s.HostPublicKey));
        }
        catch (Exception) { return false; }
    }

    /// <summary>The page asks the native shell to fetch a signed endpoint for it —
    /// the device key lives here, never in the page. Requests: { id, type, ... };
    /// replies go back as window.welvalioReply(id, body).</summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Every request must carry a numeric id and a string type; the other fields depend on the
        // type.
        using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
        long id = doc.RootElement.GetProperty("id").GetInt64();
        switch (doc.RootElement.GetProperty("type").GetString())
        {
            case "sign":
                var headers = _s.Host.SignHeaders(doc.RootElement.GetProperty("method").GetString()!,
                    doc.RootElement.GetProperty("target").GetString()!, doc.RootElement.GetProperty("hash").GetString()!);
                Reply(id, new { headers });
                break;
            case "chat":
                // The reply goes out first, so the page's request resolves whatever the main
                // window does.
                Reply(id, new { ok = true });
                // The page asked to open the room's chat in the main window;
                // 'auto' marks an opening the page did by itself.
                string chatConvo = doc.RootElement.GetProperty("convo").GetString() ?? "";
                // Only a JSON true counts as automatic; a missing auto, or the string "true",
                // counts as asked.
                bool asked = !doc.RootElement.TryGetProperty("auto", out var auto) ||
                             auto.ValueKind != System.Text.Json.JsonValueKind.True;
                // Queued, so this handler returns before the main window switches chats. Nothing
                // happens if no main window is open.
                Dispatcher.BeginInvoke(() =>
                    System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.ShowChat(chatConvo, asked));
                break;
            case "fullscreen":
                Reply(id, new { ok = true });
                // Only a JSON true enters full screen; anything else leaves it.
                bool on = doc.RootElement.TryGetProperty("on", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
                Dispatcher.BeginInvoke(() => SetFullScreen(on));
                break;
            case "ended":
                // Set before Close so the Closing handler does not ask the page to leave a call
                // that has already ended.
                _ended = true;
                Reply(id, new { ok = true });
                Dispatcher.BeginInvoke(Close);
                break;
            case "failed":
                // The page could not establish a link; show why, rather than close.
                Reply(id, new { ok = true });
                // Invoke, not BeginInvoke: the lambda reads doc, which is disposed when this
                // method returns.
                Dispatcher.Invoke(() =>
                {
                    Message.Visibility = Visibility.Visible;
                    Message.Text = "The call could not start: " +
                        doc.RootElement.GetProperty("message").GetString();
                    Web.Visibility = Visibility.Collapsed;
                });
                break;
            default:
                // Unknown types still get a reply, so no request on the page is left pending.
                Reply(id, new { ok = true });
                break;
        }
    }

    // Switching back from full screen returns the window where it was.
    private WindowState _stateBeforeFull;
    private WindowStyle _styleBeforeFull = WindowStyle.SingleBorderWindow;
    private bool _fullScreen;
    private void SetFullScreen(bool on)
    {
        // A repeated request is ignored, so the saved state is never overwritten with full-screen
        // values.
        if (on == _fullScreen) return;
        _fullScreen = on;
        if (on)
        {
            _stateBeforeFull = WindowState;
            _styleBeforeFull = WindowStyle;
            // The style changes before maximizing, so the maximized window has no border.
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _styleBeforeFull;
            WindowState = _stateBeforeFull;
        }
    }

    /// <summary>
    /// Queued on the dispatcher so it can be called from any thread. The payload is serialized to
    /// JSON, which is also a valid script literal.
    /// </summary>
    private void Reply(long id, object payload)
        => Dispatcher.BeginInvoke(() => Web.CoreWebView2.ExecuteScriptAsync(
            $"window.welvalioReply({id}, {JsonSerializer.Serialize(payload)})"));

    /// <summary>The page's call state, tile count and share control, read back as JSON.</summary>
    public async Task<string> StateAsync()
        => await Web.CoreWebView2.ExecuteScriptAsync(
            "JSON.stringify({ state: window.welvalioState ? window.welvalioState() : null, tiles: " +
            "document.querySelectorAll('.tile').length, canShare: !!(document.getElementById('share') " +
            "&& !document.getElementById('share').hidden), sharing: !!(window.__welvalioCall && " +
            "window.__welvalioCall.share) })");

    /// <summary>Clicks the page's own share control.</summary>
    public async Task ClickShareAsync()
        => await Web.CoreWebView2.ExecuteScriptAsync(
            "document.getElementById('share') && document.getElementById('share').click()");
}
