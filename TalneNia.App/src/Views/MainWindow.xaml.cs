using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

/// <summary>The whole company site in one window: a rail, a top bar, and one page at a time.</summary>
public partial class MainWindow : Window
{
    private int _searchVersion;
    private bool _searchWired;
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private List<SearchHit> _hits = new();
    private (Me me, List<Person> people)? _roster;
    private Dictionary<long, string> _emails = new();
    private DateTime _rosterAt = DateTime.MinValue;
    private long _rosterCompany;
    private static readonly Regex FullEmail = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.Compiled);

    private Session? _session;
    private CancellationTokenSource? _live;
    private Tray? _tray;
    /// <summary>Calls this person has declined, so the call does not ring them again.</summary>
    private readonly HashSet<string> _declined = new();
    /// <summary>The window asking them one, while they are looking away.</summary>
    private IncomingCallWindow? _ringing;
    private string? _ringingConvo;
    public Session? Session => _session;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            await ConnectAsync();
            // WELVALIO_TEST_SEND="convo|text|text": put messages in the window without a person at the keyboard.
            string? send = Environment.GetEnvironmentVariable("WELVALIO_TEST_SEND");
            if (send is { Length: > 0 } && _session?.Chat is { } chat)
            {
                string[] parts = send.Split('|');
                foreach (string part in parts.Skip(1))
                    await chat.SendAsync(parts[0], part);
            }
            // WELVALIO_TEST_GROUPS="name|name": make groups, so the list has something in it to look at.
            string? groups = Environment.GetEnvironmentVariable("WELVALIO_TEST_GROUPS");
            if (groups is { Length: > 0 } && _session?.Groups != null)
            {
                foreach (string name in groups.Split('|'))
                    await _session.Groups.CreateAsync(name, "made by the test", isPublic: true, joinMode: "open");
            }
            // WELVALIO_TEST_REGISTER="old@place|old@place|old@place": put the same person in more than one
            // company, so Companies has something to show.
            string? register = Environment.GetEnvironmentVariable("WELVALIO_TEST_REGISTER");
            if (register is { Length: > 0 } && _session != null)
            {
                foreach (string email in register.Split('|'))
                    await _session.Network.RegisterAsync(email, true);
            }
            // Set at all, even to an empty string, the lists are refreshed.
            if (groups != null || register != null)
            {
                Groups.Refresh();
                _ = Companies.RefreshAsync();
            }
            // WELVALIO_TEST_RING: pop the incoming call window, so it can be looked at and shot without dialling.
            string? ring = Environment.GetEnvironmentVariable("WELVALIO_TEST_RING");
            if (ring is { Length: > 0 })
            {
                var w = new IncomingCallWindow(ring, "Chat", Environment.GetEnvironmentVariable("WELVALIO_TEST_RING_VIDEO") != null,
                    null, () => { }, () => { });
                w.Show();
                string? shotDir = Environment.GetEnvironmentVariable("WELVALIO_SHOT_DIR");
                if (shotDir is { Length: > 0 })
                {
                    await Task.Delay(1500);
                    var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(w.Content as Visual);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));
                    await using var f = File.Create(Path.Combine(shotDir, "ring.png"));
                    png.Save(f);
                    Application.Current.Shutdown();
                }
            }
            // WELVALIO_TEST_CALL="chat id": dial someone, so the call can be run on its own, and
            // watched through WELVALIO_CALL_RESULT. With WELVALIO_TEST_CALL_VOICE it is a voice call only.
            string? call = Environment.GetEnvironmentVariable("WELVALIO_TEST_CALL");
            if (call is { Length: > 0 } && _session?.Chat != null)
                await CallTest(call);
            string? shot = Environment.GetEnvironmentVariable("WELVALIO_SHOT_DIR");
            if (shot is { Length: > 0 })
                await Shots(shot);
        };
        // The tray's callback goes through Dispatcher.Invoke, so it can touch the window whichever
        // thread it arrives on.
        _tray = new Tray(() => Dispatcher.Invoke(() =>
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show(); Activate();
        }));
        // Stops the listener before disposing the session it reads from.
        Closed += (_, _) => { _live?.Cancel(); _session?.Dispose(); _tray?.Dispose(); };
    }

    /// <summary>Sign in, show the site and start listening for live events; companyId picks which company to open, without it the last one used.</summary>
    private async Task ConnectAsync(long? companyId = null)
    {
        Overlay.Visibility = Visibility.Visible;
        Spinner.Visibility = Visibility.Visible;
        Retry.Visibility = Visibility.Collapsed;
        ViewOffline.Visibility = Visibility.Collapsed;
        OverlayTitle.Text = "Connecting…";
        OverlayText.Text = "";
        try
        {
            // A previous listener is stopped before reconnecting, so two never feed the window at
            // once; ShowCompanyAsync starts a new one.
            _live?.Cancel();
            // The session is kept across retries and only created the first time.
            _session ??= new Session(App.Settings);
            // Companies first: a person must be able to choose one and to add one before any
            // company is open, so having none only hides the company pages.
            var list = await _session.LoadCompaniesAsync();
            // Initialised before the empty check so the Companies page can add or join a company
            // when there are none.
            Companies.Init(_session, SwitchToAsync, CompaniesChangedAsync);
            if (list.Count == 0)
            {
                await ShowNoCompanyAsync();
                return;
            }
            ShowCompanyPages(true);
            await _session.ConnectAsync(companyId);
            await ShowCompanyAsync();
        }
        catch (HostException e) when (e.Status == 401) { App.Settings.SignOut(); App.ShowStart(); }
        catch (WebsiteException e) when (e.Status == 401) { App.Settings.SignOut(); App.ShowStart(); }
        catch (Exception e)
        {
            Overlay.Visibility = Visibility.Visible;
            Spinner.Visibility = Visibility.Collapsed;
            Retry.Visibility = Visibility.Visible;
            OverlayTitle.Text = "Could not connect";
            OverlayText.Text = e.Message + "\n\nThe company's host PC may be off, or on another network.";
            long cid = companyId ?? App.Settings.CurrentCompanyId;
            // Offline view is offered only when a company is known and its cache holds at least
            // one conversation.
            ViewOffline.Visibility = cid > 0 && await OfflineCache.ReadAsync(App.Settings, cid) is { Conversations.Count: > 0 }
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The cache from this company's last connection, without touching the network.</summary>
    private async void OnViewOffline(object sender, RoutedEventArgs e)
    {
        long cid = App.Settings.CurrentCompanyId;
        if (cid > 0 && await OfflineCache.ReadAsync(App.Settings, cid) is { } data)
            new OfflineViewWindow(data) { Owner = this }.ShowDialog();
    }

    /// <summary>The signed-in person has no active company: offer to add or join one, and nothing else.</summary>
    private async Task ShowNoCompanyAsync()
    {
        Title = "TalneNia";
        ShowCompanyPages(false);
        // The no-op callback is there because with no company there is no drive to list again.
        Settings.Init(_session!, () => { });
        Overlay.Visibility = Visibility.Collapsed;
        NavCompanies.IsChecked = true;
        await Companies.RefreshAsync();
    }

    private void ShowCompanyPages(bool on)
    {
        var v = on ? Visibility.Visible : Visibility.Collapsed;
        // Companies sits on the rail only while no company is open. Otherwise the company chip
        // leads to Settings.
        NavChats.Visibility = NavGroups.Visibility = NavPeople.Visibility = NavDrive.Visibility = v;
        NavCompanies.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
    }

    // ----- the search, over the whole programme and the whole network --------------------

    /// <summary>One answer from the search: a chat, a person, an email on site.</summary>
    public sealed class SearchHit
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        /// <summary>Set on answers that do something when chosen; the rest sit as they are.</summary>
        public string Label { get; set; } = "";
        public Func<Task>? Run { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>Waits until typing stops, so a search is not run for every letter.</summary>
    private void WireSearch()
    {
        // Handlers are attached on the first key or edit and only once; attaching them twice would
        // run each search twice.
        if (_searchWired) return;
        _searchWired = true;
        // Stopping inside Tick makes the timer fire once per pause in typing.
        _searchDelay.Tick += async (_, _) => { _searchDelay.Stop(); await RunSearchAsync(TopSearch.Text.Trim()); };
        // Deferred to Background priority so focus has settled first. A click on a result moves
        // the mouse over the list, which keeps the popup open long enough for the click to land.
        TopSearch.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!TopSearch.IsKeyboardFocused && !SearchResults.IsMouseOver) SearchPopup.IsOpen = false;
        }), DispatcherPriority.Background);
        TopSearch.GotKeyboardFocus += (_, _) =>
        {
            if (TopSearch.Text.Trim().Length > 0 && _hits.Count > 0) SearchPopup.IsOpen = true;
        };
    }

    private void OnTopSearchChanged(object sender, TextChangedEventArgs e)
    {
        WireSearch();
        // Every edit bumps the version, so a search still awaiting the roster or the network sees
        // a newer number and drops its results instead of showing answers for older text.
        _searchVersion++;
        // Clearing the box hides the list and cancels a pending search; the version bump above
        // still discards one already running.
        if (TopSearch.Text.Trim().Length == 0) { SearchPopup.IsOpen = false; _searchDelay.Stop(); return; }
        // Stop then Start restarts the full 250 ms, so the search waits until 250 ms after the
        // last keystroke.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void OnTopSearchKey(object sender, KeyEventArgs e)
    {
        WireSearch();
        switch (e.Key)
        {
            case Key.Return:
                e.Handled = true;
                // Return takes the highlighted answer, or else the first one that can run.
                var hit = SearchResults.SelectedItem as SearchHit
                          ?? _hits.FirstOrDefault(h => h.Enabled && h.Run != null);
                if (SearchPopup.IsOpen && hit != null) _ = RunHitAsync(hit);
                else
                {
                    // No list open: treat the box as a message-text search across every chat.
                    NavChats.IsChecked = true;
                    Chats.SetSearch(TopSearch.Text);
                }
                break;
            case Key.Escape:
                SearchPopup.IsOpen = false;
                e.Handled = true;
                break;
            case Key.Down when SearchPopup.IsOpen:
                MoveHit(1);
                e.Handled = true;
                break;
            case Key.Up when SearchPopup.IsOpen:
                MoveHit(-1);
                e.Handled = true;
                break;
        }
    }

    private void MoveHit(int step)
    {
        var runnable = _hits.Where(h => h.Enabled && h.Run != null).ToList();
        if (runnable.Count == 0) return;
        int i = SearchResults.SelectedItem is SearchHit cur ? runnable.IndexOf(cur) : -1;
        // Adding Count keeps the index from going negative. With three runnable hits, index 0 and
        // step -1 gives (0 - 1 + 3) % 3 = 2 (the last), and index 2 and step 1 gives 0. A
        // selection outside the runnable list counts as -1.
        i = (i + step + runnable.Count) % runnable.Count;
        SearchResults.SelectedItem = runnable[i];
        SearchResults.ScrollIntoView(runnable[i]);
    }

    private void OnHitClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SearchHit h && h.Enabled && h.Run != null)
            _ = RunHitAsync(h);
    }

    private async Task RunHitAsync(SearchHit hit)
    {
        SearchPopup.IsOpen = false;
        try { if (hit.Run != null) await hit.Run(); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "TalneNia"); }
    }

    /// <summary>The roster, kept for a minute, so a searched letter does not wait on the network.</summary>
    private async Task<(Me me, List<Person> people)> RosterAsync()
    {
        var s = _session!;
        // The cache is keyed on the company as well as the time, so after switching company the
        // first search fetches that company's roster.
        if (_roster is { } r && _rosterCompany == s.Company.Id && DateTime.UtcNow - _rosterAt < TimeSpan.FromMinutes(1))
            return r;
        var roster = await s.Chat.CompanyAsync();
        var emails = new Dictionary<long, string>();
        // Emails are read only for owners and admins. For anyone else, or when the call fails, the
        // map stays empty and people match by name only.
        if (roster.me.Role is "owner" or "admin")
            try
            {
                // Members without a string email are skipped; user_id must be present on each
                // entry.
                foreach (var m in (await s.Website.MembersAsync(s.Company.Id)).GetProperty("members").EnumerateArray())
                    if (m.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.String)
                        emails[m.GetProperty("user_id").GetInt64()] = em.GetString() ?? "";
            }
            catch (Exception) { }
        // All four fields are set together after every await, so a cached roster is never paired
        // with another company's emails.
        _roster = roster;
        _emails = emails;
        _rosterAt = DateTime.UtcNow;
        _rosterCompany = s.Company.Id;
        return roster;
    }

    /// <summary>The id a two-person chat has, whichever way round the names sit.</summary>
    internal static string DirectId(long a, long b) => $"u{Math.Min(a, b)}-u{Math.Max(a, b)}";

    private async Task RunSearchAsync(string q)
    {
        if (q.Length == 0 || _session?.Chat == null) return;
        // Taken before any await; compared at both checks below so only the search for the latest text
        // fills the list.
        int version = _searchVersion;
        var hits = new List<SearchHit>();
        (Me me, List<Person> people) roster;
        // If the roster cannot be read the search gives up and shows nothing new.
        try { roster = await RosterAsync(); }
        catch (Exception) { return; }
        long me = roster.me.UserId;
        var chats = Chats.AllChats;

        // What the member wants first: their people, by the name on site or the email itself.
        var peopleChats = new HashSet<string>();
        foreach (var p in roster.people.Where(p => p.UserId != me))
        {
            string id = DirectId(me, p.UserId);
            _emails.TryGetValue(p.UserId, out string? em);
            if (Has(p.Name, q) || (em != null && Has(em, q)))
            {
                peopleChats.Add(id);
                hits.Add(new SearchHit { Title = p.Name, Subtitle = em ?? (p.Online ? "Online" : "Chat"), Label = "Open chat",
                    Run = () => { OpenConvo(id); return Task.CompletedTask; } });
            }
        }
        // At most eight chat hits are shown; people hits are not capped.
        foreach (var c in chats.Where(c => !peopleChats.Contains(c.Id) && Has(c.Title, q)).Take(8))
        {
            string id = c.Id;
            hits.Add(new SearchHit { Title = c.Title, Subtitle = c.Type == "group" ? "Group" : "Chat", Label = "Open chat",
                Run = () => { OpenConvo(id); return Task.CompletedTask; } });
        }

        // A whole email address that is not one of this company's: look it up on the network too.
        if (FullEmail.IsMatch(q) && !roster.people.Any(p => _emails.TryGetValue(p.UserId, out var e)
                                                           && e.Equals(q, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var found = await _session.Network.FindByEmailAsync(q);
                // Checked straight after the network lookup, because that is the longest wait and
                // the text has most likely changed during it.
                if (version != _searchVersion) return;
                // Not-found and self answers are disabled, so Return and the arrow keys pass over
                // them.
                if (found == null) hits.Add(new SearchHit { Title = "No account with that email", Subtitle = q, Enabled = false });
                else if (found.Value.userId == me) hits.Add(new SearchHit { Title = found.Value.name, Subtitle = "That is you", Enabled = false });
                else
                {
                    string id = DirectId(me, found.Value.userId);
                    string name = found.Value.name;
                    // Someone already in the roster, or with an existing direct chat, is opened;
                    // anyone else gets a contact request.
                    if (roster.people.Any(p => p.UserId == found.Value.userId) || chats.Any(c => c.Id == id))
                        hits.Add(new SearchHit { Title = name, Subtitle = q, Label = "Open chat",
                            Run = () => { OpenConvo(id); return Task.CompletedTask; } });
                    else hits.Add(new SearchHit { Title = name, Subtitle = q + "  ·  not in your company", Label = "Ask to connect",
                        Run = async () => { string r = await _session.Network.AskContactAsync(q);
                            MessageBox.Show(this, r == "accepted" ? name + " is now your contact."
                                : "The request is sent. " + name + " has to accept before you can chat.", "TalneNia"); } });
                }
            }
            catch (Exception e) { hits.Add(new SearchHit { Title = "Could not look that up", Subtitle = e.Message, Enabled = false }); }
        }
        // Checked again before publishing, since the roster fetch can also have let newer typing
        // in.
        if (version != _searchVersion) return;
        if (hits.Count == 0)
            hits.Add(new SearchHit { Title = "Nothing found", Subtitle = FullEmail.IsMatch(q) ? "" : "Try a name, or a whole email address", Enabled = false });
        _hits = hits;
        SearchResults.ItemsSource = hits;
        SearchResults.SelectedItem = null;
        // The list opens only if the box still has focus, so results landing after the person has
        // moved on do not pop up.
        if (TopSearch.IsKeyboardFocused) SearchPopup.IsOpen = true;
    }

    internal static bool Has(string text, string q) =>
        text.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>Opens a chat from the search and shows its conversation.</summary>
    private void OpenConvo(string convo)
    {
        NavChats.IsChecked = true;
        Chats.Open(convo);
    }

    private void OnStageSize(object sender, SizeChangedEventArgs e)
    {
        // Clips the stage to the same 10 px rounded corners as its border. It is rebuilt on every
        // size change because the clip has fixed bounds.
        Stage.Clip = new RectangleGeometry(new Rect(0, 0, Stage.ActualWidth, Stage.ActualHeight), 10, 10);
    }

    private void UpdateTop()
    {
        CompanyText.Text = _session?.Me?.Company ?? "";
        ProfileInitials.Text = ChatsView.InitialsOf(App.Settings.UserName);
        ProfileButton.ToolTip = App.Settings.UserName + " · account and settings";
    }

    private void OnCompanyChip(object sender, RoutedEventArgs e) =>
        (NavCompanies.Visibility == Visibility.Visible ? NavCompanies : NavSettings).IsChecked = true;

    private void OnProfile(object sender, RoutedEventArgs e) => NavSettings.IsChecked = true;

    /// <summary>Shows the site and the programme for the signed in company, after it has been logged into.</summary>
    private async Task ShowCompanyAsync()
    {
        var s = _session!;
        Title = s.Me!.Company + " · TalneNia";
        UpdateTop();
        // A count of zero clears the badge rather than showing 0.
        Chats.Init(s, n => Dispatcher.Invoke(() => ChatBadge.Badge = n > 0 ? n.ToString() : null));
        Groups.Init(s, convo => { NavChats.IsChecked = true; Chats.Open(convo); });
        // Someone's card from either page: switch to their chat, the same one the company roster opens.
        People.Init(s, convo => { NavChats.IsChecked = true; Chats.Open(convo); });
        // A change in settings may move where the files live: the drive lists again.
        Settings.Init(s, () => Drive.Refresh());
        Drive.Init(s);
        Overlay.Visibility = Visibility.Collapsed;

        _live = new CancellationTokenSource();
        var token = _live.Token;
        var chat = s.Chat!;
        // Live events are listened for in the background until the connection is dropped.
        _ = Task.Run(() => chat.ListenAsync(OnLive, token));
        await s.StartDriveAsync();
        Drive.Refresh();
        await Companies.RefreshAsync();
    }

    // ----- switching companies ---------------------------------------------

    private async Task SwitchToAsync(long companyId)
    {
        Overlay.Visibility = Visibility.Visible;
        Spinner.Visibility = Visibility.Visible;
        Retry.Visibility = Visibility.Collapsed;
        ViewOffline.Visibility = Visibility.Collapsed;
        OverlayTitle.Text = "Connecting…";
        OverlayText.Text = "";
        try
        {
            // The old company's listener is stopped before switching, so its events cannot reach
            // the new company's pages.
            _live?.Cancel();
            await _session!.SwitchAsync(companyId);
            NavChats.IsChecked = true;
            await ShowCompanyAsync();
        }
        catch (Exception e)
        {
            OverlayTitle.Text = "Could not connect";
            OverlayText.Text = e.Message + "\n\nThat company's host PC may be off, or on another network.";
            Spinner.Visibility = Visibility.Collapsed;
            Retry.Visibility = Visibility.Visible;
        }
    }

    /// <summary>The account's company list changed (a company added, joined or left): redraw the rail.</summary>
    private async Task CompaniesChangedAsync()
    {
        var list = await _session!.LoadCompaniesAsync();
        // With no companies left, the live listener is stopped before the window falls back to the
        // no-company view.
        if (list.Count == 0) { _live?.Cancel(); await ShowNoCompanyAsync(); return; }
        // A full reconnect happens only when the open company is gone from the list; otherwise the
        // rail stays as it is.
        if (_session.Current == null || list.All(c => c.Id != _session.Current.Company.Id))
            await ConnectAsync();
    }

    /// <summary>WELVALIO_TEST_CALL="chat id": dial a chat, so the call engine can be run off a clean machine.</summary>
    private async Task CallTest(string convo)
    {
        await Task.Delay(1500);
        bool voice = Environment.GetEnvironmentVariable("WELVALIO_TEST_CALL_VOICE") != null;
        var call = Chats.OpenCall(convo, video: !voice);
        string report = Environment.GetEnvironmentVariable("WELVALIO_CALL_RESULT") ?? "";
        string final = "";
        // Watch it connect, and keep the last reading of it, so the result can be read off.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(1500);
            final = await call.StateAsync();
            try
            {
                // The state comes back as a JSON string holding JSON, so it is decoded twice; a
                // reading that fails to parse is skipped and polling goes on.
                using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(final)!);
                var peers = doc.RootElement.GetProperty("state").GetProperty("peers");
                // Done once every peer is connected, and sending video unless it is a voice call.
                if (peers.GetArrayLength() > 0
                    && peers.EnumerateArray().All(p => p.GetProperty("state").GetString() == "connected"
                                                       && (voice || p.GetProperty("video").GetInt32() > 0)))
                {
                    // One more reading after everyone connects, so the report shows the call
                    // settled rather than just joined.
                    await Task.Delay(1500);
                    final = await call.StateAsync();
                    break;
                }
            }
            catch (Exception) { }
        }
        // WELVALIO_TEST_SHARE: press the share button, then read the state once more.
        if (Environment.GetEnvironmentVariable("WELVALIO_TEST_SHARE") != null)
        {
            await call.ClickShareAsync();
            await Task.Delay(9000);
            final = await call.StateAsync();
        }
        // Writes the decoded JSON, or the raw reading if it decodes to null.
        if (report.Length > 0) File.WriteAllText(report, JsonSerializer.Deserialize<string>(final) ?? final);
        Application.Current.Shutdown();
    }

    /// <summary>WELVALIO_SHOT_DIR: open every page and save it, so the new ones can be looked at.</summary>
    private async Task Shots(string dir)
    {
        Directory.CreateDirectory(dir);
        var pages = new (string tag, string name)[] { ("chats", "app-chats"), ("groups", "app-groups"), ("people", "app-people"),
                                                      ("drive", "app-drive"), ("companies", "app-companies"), ("settings", "app-settings") };
        foreach (var (tag, name) in pages)
        {
            (tag == "chats" ? NavChats : tag == "groups" ? NavGroups : tag == "people" ? NavPeople
                : tag == "drive" ? NavDrive : tag == "companies" ? NavCompanies : NavSettings).IsChecked = true;
            // Chats gets a second longer than the other pages to load before it is captured.
            await Task.Delay(tag == "chats" ? 2500 : 1800);
            var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(Content as Visual);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            await using var f = File.Create(Path.Combine(dir, name + ".png"));
            png.Save(f);
        }
        Application.Current.Shutdown();
    }

    /// <summary>The tray tells of a message that has just arrived, while the window is not in front.</summary>
    private void TellAboutMessage(JsonElement m)
    {
        try
        {
            var me = _session?.Me;
            if (me == null || m.GetProperty("sender_user").GetInt64() == me.UserId) return;
            // Only alerts while the window is behind others or minimised.
            if (IsActive && WindowState != WindowState.Minimized) return;
            string convo = m.GetProperty("convo").GetString() ?? "";
            bool direct = m.TryGetProperty("mentions", out var men) && men.ValueKind == JsonValueKind.Array
                          && men.EnumerateArray().Any(x => x.GetInt64() == me.UserId);
            // Muting or an unexpired do-not-disturb silences a message unless it mentions this
            // person.
            if ((_session!.IsMuted(convo) || _session.Current?.DndUntil is { } until && until > DateTimeOffset.UtcNow)
                && !direct) return;
            string who = m.GetProperty("sender_name").GetString() ?? "Someone";
            // Non-text messages read as "sent" plus the file name, or "sent a file" when there is
            // none.
            string what = m.GetProperty("kind").GetString() == "text"
                ? m.GetProperty("body").GetString() ?? ""
                : "sent " + (m.TryGetProperty("file_name", out var fn) && fn.ValueKind == JsonValueKind.String
                    ? fn.GetString() : "a file");
            _tray?.Notify(who + " · " + _session.Me!.Company, what);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Asks the person about a call they are not already in, unless they declined it or are in another one.
    /// </summary>
    private void RingForCall(JsonElement data)
    {
        try
        {
            var me = _session?.Me;
            if (me == null) return;
            string convo = data.GetProperty("convo").GetString() ?? "";
            var users = data.GetProperty("users").EnumerateArray().ToList();
            bool mine = users.Any(u => u.GetProperty("user_id").GetInt64() == me.UserId);
            // No one left ends the call; being among them means it was answered, here or elsewhere.
            if (users.Count == 0 || mine)
            {
                if (users.Count == 0) _declined.Remove(convo); else _declined.Add(convo);
                if (_ringingConvo == convo && _ringing is { IsLoaded: true })
                {
                    if (mine) _ringing.Close(); else _ringing.CallerHungUp();
                }
                return;
            }
            // Only one prompt at a time, and none while this window is already in a call.
            if ((_declined.Contains(convo) || _ringing is { IsLoaded: true } || Chats.InCall)) return;
            string who = string.Join(", ", users.Select(u => u.GetProperty("name").GetString()));
            bool video = data.TryGetProperty("video", out var v) && v.ValueKind == JsonValueKind.True;
            // The first user listed is taken as the caller, whose preview is shown for a video
            // call.
            long caller = users[0].GetProperty("user_id").GetInt64();
            _ringingConvo = convo;
            _ringing = new IncomingCallWindow(who, Chats.TitleOf(convo), video,
                video ? new PreviewView(_session!, convo, caller) : null,
                onAnswer: () => Chats.OpenCall(convo, video),
                onDecline: () => { _declined.Add(convo); _ = _session!.Chat!.DeclineCallAsync(convo); });
            // Cleared only if it still names this chat, so closing an old prompt does not wipe a
            // newer one's chat.
            _ringing.Closed += (_, _) => { if (_ringingConvo == convo) _ringingConvo = null; };
            _ringing.Show();
        }
        catch (Exception) { }
    }

    /// <summary>Asks after the calls when the live connection opens: they were started while it was down.</summary>
    private async Task CatchUpOnCallsAsync()
    {
        try
        {
            foreach (var call in await _session!.Chat!.ActiveCallsAsync())
                Dispatcher.Invoke(() => RingForCall(call));
        }
        catch (Exception) { }
    }

    public void ShowChat(string convo, bool bringToFront)
    {
        NavChats.IsChecked = true;
        Chats.Open(convo);
        if (bringToFront)
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
    }

    /// <summary>
    /// "denied", "drive_changed" and "group" return early. Every other event, including message,
    /// call_state and connected, also reaches Chats.OnLive at the end.
    /// </summary>
    private void OnLive(string name, JsonElement data)
    {
        if (name == "denied")
        {
            // Access was refused: sign out and go back to the start.
            Dispatcher.Invoke(() => { App.Settings.SignOut(); App.ShowStart(); });
            return;
        }
        // Passed to the engine without the Dispatcher, since it touches no UI here.
        if (name == "drive_changed") { _ = _session?.Engine?.NotifyAsync(); return; }
        if (name == "group") { Dispatcher.Invoke(() => { Groups.Refresh(); Chats.OnLive(name, data); }); return; }
        if (name == "message") Dispatcher.Invoke(() => TellAboutMessage(data));
        if (name == "call_state") Dispatcher.Invoke(() => RingForCall(data));
        // Calls started while the connection was down ring now.
        if (name == "connected") _ = CatchUpOnCallsAsync();
        Dispatcher.Invoke(() => Chats.OnLive(name, data));
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the window is still being built, before the pages exist, so
        // nothing is done then.
        if (Chats == null) return;
        string tag = (string)((RadioButton)sender).Tag;
        Chats.Visibility = tag == "chats" ? Visibility.Visible : Visibility.Collapsed;
        Groups.Visibility = tag == "groups" ? Visibility.Visible : Visibility.Collapsed;
        People.Visibility = tag == "people" ? Visibility.Visible : Visibility.Collapsed;
        Drive.Visibility = tag == "drive" ? Visibility.Visible : Visibility.Collapsed;
        Companies.Visibility = tag == "companies" ? Visibility.Visible : Visibility.Collapsed;
        Settings.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        var page = tag == "chats" ? (UIElement)Chats : tag == "groups" ? Groups : tag == "people" ? People
            : tag == "drive" ? Drive : tag == "companies" ? Companies : Settings;
        Motion.FadeIn(page, fromY: 14, ms: 300);
        if (tag == "groups") Groups.Refresh();
        if (tag == "people") People.Refresh();
        if (tag == "drive") Drive.Refresh();
        if (tag == "companies") _ = Companies.RefreshAsync();
    }

    private async void OnRetry(object sender, RoutedEventArgs e) =>
        await ConnectAsync(_session?.Settings.CurrentCompanyId is > 0 and var id ? id : null);
}
