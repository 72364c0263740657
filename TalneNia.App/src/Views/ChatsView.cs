using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using NAudio.Wave;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

// One conversation at a time: list on the left, messages on the right.
public partial class ChatsView : UserControl
{
    /// <summary>
    /// Set by Init. Most handlers assume Init has run.
    /// </summary>
    private Session _s = null!;
    private readonly ObservableCollection<ConversationVM> _convos = new();
    /// <summary>
    /// _all is the full list from the server. _convos is the filtered copy bound to the ListBox.
    /// </summary>
    private List<Conversation> _all = new();
    // Called with the total unread count, so the sidebar's badge reflects it.
    private Action<int> _onUnread = _ => { };
    public IReadOnlyList<Conversation> AllChats => _all;
    /// <summary>
    /// Message id to bubble for the open chat. Reusing bubbles keeps playback, thumbnail and IsNew
    /// state across reloads. Cleared on switching chats.
    /// </summary>
    private readonly Dictionary<long, MessageVM> _known = new();
    private string? _active;
    /// <summary>
    /// While set, ReloadAsync returns at once. Overlapping calls are dropped, not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set while ApplyFilter restores the selection, so OnPick does not reopen the chat.
    /// </summary>
    private bool _suppress;
    private List<TalneNia.Core.ChatMessage> _pinned = new();
    /// <summary>
    /// Index into _pinned, advanced per click on the pin bar and wrapped by modulo.
    /// </summary>
    private int _pinIdx;
    /// <summary>
    /// Message page size per conversation; ShowMessagesAsync falls back to 80.
    /// </summary>
    private readonly Dictionary<string, int> _limitFor = new();
    private readonly DispatcherTimer _progress = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Message id to the temp file a voice note was saved to for playing.
    /// </summary>
    private readonly Dictionary<long, string> _audioFiles = new();
    private CallWindow? _call;

    // The message being replied to, or whose text is being edited.
    private MessageVM? _replyTo;
    private MessageVM? _editing;

    // Media player while a voice message is playing.
    private MediaPlayer? _player;
    private MessageVM? _playingVm;

    // While recording: the microphone, the WAV being written, the elapsed clock.
    private WaveInEvent? _recorder;
    private WaveFileWriter? _writer;
    private string? _recordPath;
    private DateTime _recordStart;
    private readonly DispatcherTimer _recordTick = new() { Interval = TimeSpan.FromMilliseconds(70) };
    private readonly List<Rectangle> _bars = new();
    /// <summary>
    /// Raised from the recorder's callback thread, then read and decayed on the UI tick.
    /// </summary>
    private volatile float _level;

    public ChatsView()
    {
        InitializeComponent();
        Conversations.ItemsSource = _convos;
        UpdateSendIcon();
    }

    // ── initials and colours ─────────────────────────────────────────────────

    public static string InitialsOf(string name)
    {
        // Takes the first letters of up to two words that start with a letter or digit: "ada
        // lovelace" gives "AL". Words starting with punctuation are skipped, and "" gives "?".
        var s = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0]))
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));
        return s.Length > 0 ? s : "?";
    }

    public static Brush ColorFor(string name)
    {
        int h = 0;
        // Reducing at each step keeps h within 0..359 and non-negative. One name always gives one
        // hue: "A" gives 65, "AB" gives (65*31+66)%360 = 281.
        foreach (char c in name) h = (h * 31 + c) % 360;
        var b = new SolidColorBrush(FromHsl(h, 0.55, 0.46));
        // A frozen brush can be shared by every row and used from any thread.
        b.Freeze();
        return b;
    }

    private static Color FromHsl(double h, double s, double l)
    {
        // HSL to RGB with h in [0,360) and s, l in [0,1]. At s 0.55 and l 0.46, c is 0.506 and m
        // is 0.207, so channels span 52..181 after truncation.
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = l - c / 2;
        double r1, g1, b1;
        if (h < 60) { r1 = c; g1 = x; b1 = 0; }
        else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
        else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
        else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
        else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
        else { r1 = c; g1 = 0; b1 = x; }
        return Color.FromRgb((byte)((r1 + m) * 255), (byte)((g1 + m) * 255), (byte)((b1 + m) * 255));
    }

    public static Brush BubbleBrush(bool mine)
        => (Brush)Application.Current.FindResource(mine ? "Bubble.Mine" : "Bubble.Theirs");

    // ── loading ──────────────────────────────────────────────────────────────

    public void Init(TalneNia.App.Services.Session session, Action<int> onUnread)
    {
        // Resets everything tied to the previous session before the first load.
        _s = session;
        _onUnread = onUnread;
        CompanyName.Text = session.Me.Company;
        _known.Clear();
        _active = null;
        Thread.Visibility = Visibility.Collapsed;
        Empty.Visibility = Visibility.Visible;
        _ = ReloadAsync();
    }

    // An outside handoff, like a ping opening the sender's chat: select the
    // conversation, fetching the list again if it is not there yet.
    public async void Open(string convoId)
    {
        // The chat may be missing because of the search filter or because it is not fetched yet.
        // The list is fetched again with the id as a hint, and failures are ignored.
        var match = _convos.FirstOrDefault(c => c.Id == convoId);
        if (match == null)
        {
            try
            {
                _all = await _s.Chat.ConversationsAsync(convoId);
                ApplyFilter();
                match = _convos.FirstOrDefault(c => c.Id == convoId);
            }
            catch { return; }
        }
        // Selecting here runs OnPick, since _suppress is not set.
        if (match != null) Conversations.SelectedItem = match;
    }

    private async Task ReloadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            _all = await _s.Chat.ConversationsAsync(null);
            // The cache write is not awaited.
            OfflineCache.SaveConversationsAsync(_s.Settings, _s.Company.Id, _s.Company.Name, _all);
            ApplyFilter();
            _onUnread(_all.Sum(c => c.Unread));
            // Never yank the open thread out from under a conversation that
            // is being read; ShowMessagesAsync checks the id is still the same one.
            if (_active != null) await ShowMessagesAsync(_active);
            else
            {
                // Screenshot tooling only.
                var wanted = Environment.GetEnvironmentVariable("WELVALIO_TEST_OPEN");
                if (wanted is { Length: > 0 })
                {
                    var match = _convos.FirstOrDefault(c => c.Title.Contains(wanted, StringComparison.OrdinalIgnoreCase));
                    if (match != null) Conversations.SelectedItem = match;
                }
            }
        }
        catch { }
        finally { _loading = false; }
    }

    private static string PreviewOf(Conversation c, long me)
    {
        // The deleted check comes before kind. Any other kind, gif included, shows the file name.
        if (c.Last == null) return "No messages yet";
        if (c.Last.Deleted) return "Message deleted";
        var prefix = c.Last.SenderUser == me ? "You: " : "";
        var what = c.Last.Kind switch
        {
            "text" => c.Last.Body ?? "",
            "image" => "📷 Photo",
            "video" => "🎬 Video",
            "audio" => "🎤 Voice message",
            _ => "📎 " + c.Last.FileName,
        };
        return prefix + what;
    }

    private void ApplyFilter()
    {
        // Case-insensitive substring match on the title; an empty query shows every chat.
        var q = Search.Text.Trim();
        // Captured before Clear, which fires SelectionChanged with nothing selected.
        var selected = _active;
        _convos.Clear();
        foreach (var c in _all.Where(c => q.Length == 0 || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            _convos.Add(new ConversationVM
            {
                Id = c.Id,
                Title = c.Title,
                UnreadCount = c.Unread,
                IsGroup = c.Type == "group",
                Online = c.Online,
                Pinned = c.Pinned,
                Preview = PreviewOf(c, _s.Me.UserId),
                Time = c.Last == null ? "" : TimeText(c.Last.SentAt),
            });
        }
        // The background refresh rebuilds the list, so put the selection
        // back on the conversation that was open (or pre-selected, e.g. from
        // a notification) instead of silently switching the chat.
        _suppress = true;
        Conversations.SelectedItem = _convos.FirstOrDefault(c => c.Id == selected);
        _suppress = false;
    }

    /// <summary>
    /// Local dates: today gives "14:05", yesterday gives "Yesterday", older gives "3 Mar" (culture
    /// month names).
    /// </summary>
    private static string TimeText(DateTime t) =>
        t.Date == DateTime.Today ? t.ToString("HH:mm")
        : t.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
        : t.ToString("d MMM");

    // ── opening a conversation ───────────────────────────────────────────────

    private async void OnPick(object sender, SelectionChangedEventArgs e)
    {
        // Clicking the chat that is already open keeps its bubbles and any playing voice note.
        if (_suppress || Conversations.SelectedItem is not ConversationVM vm) return;
        if (_active != vm.Id) { _known.Clear(); StopAudio(); }
        _active = vm.Id;
        // Only the chat switch fades in: nothing else on the screen should
        // animate when a conversation is opened.
        var opening = Thread.Visibility != Visibility.Visible;
        Empty.Visibility = Visibility.Collapsed;
        Thread.Visibility = Visibility.Visible;
        if (opening) Motion.FadeIn(Thread, 10, 240);
        HeadTitle.Text = vm.Title;
        HeadInitials.Text = vm.Initials;
        HeadAvatar.Background = vm.Avatar;
        HeadSub.Text = vm.IsGroup ? "Group" : (vm.Online ? "Online" : "Offline");
        // firstLoad suppresses the pop on every bubble and forces a scroll to the end.
        await ShowMessagesAsync(vm.Id, firstLoad: true);
        Draft.Focus();
    }

    private async Task ShowMessagesAsync(string convo, bool firstLoad = false)
    {
        List<TalneNia.Core.ChatMessage> msgs;
        try
        {
            msgs = await _s.Chat.MessagesAsync(convo, _limitFor.GetValueOrDefault(convo, 80));
        }
        catch (Exception) { return; }
        // Checked after the await: another pick may have changed the open chat meanwhile.
        if (_active != convo) return;
        // Keep the page that was just fetched on the machine, so opening
        // it again shows these messages without the server.
        OfflineCache.SaveMessagesAsync(_s.Settings, _s.Company.Id, _s.Me.UserId, convo, msgs);
        var isGroup = _all.FirstOrDefault(c => c.Id == convo)?.Type == "group";

        var vms = new List<MessageVM>();
        string? lastDay = null;
        long? lastSender = null;
        // When nothing is known yet this is the first page of the
        // conversation: none of it is news.
        var initialLoad = _known.Count == 0;
        foreach (var m in msgs)
        {
            var day = m.SentAt.Date == DateTime.Today ? "Today"
                : m.SentAt.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
                : m.SentAt.ToString("dddd, d MMMM");

            if (!_known.TryGetValue(m.Id, out var vm))
            {
                // Only Status and Update(m) refresh a reused bubble. Day, ShowDay, First, Text and
                // the rest keep their first values. First starts a new run when the sender or the
                // day changes.
                vm = new MessageVM
                {
                    Id = m.Id,
                    Mine = m.SenderUser == _s.Me.UserId,
                    Group = isGroup,
                    Sender = m.SenderName,
                    Day = day,
                    ShowDay = day != lastDay,
                    First = m.SenderUser != lastSender || day != lastDay,
                    Kind = m.Deleted ? "text" : m.Kind,
                    Text = m.Deleted ? "This message was deleted" : (m.Body ?? ""),
                    Body = m.Body ?? "",
                    Deleted = m.Deleted,
                    Forwarded = m.Forwarded,
                    ReplyToId = m.ReplyTo ?? 0,
                    ReplyName = m.ReplyTo != null ? (m.ReplyName ?? "") : "",
                    ReplyText = m.ReplyTo != null ? (m.ReplyText ?? "") : "",
                    FileName = m.FileName ?? "",
                    FileInfo = SizeText(m.FileSize ?? 0) + " · click to save",
                    TimeText = m.SentAt.ToString("HH:mm"),
                    IsNew = !initialLoad && !firstLoad,
                };
                _known[m.Id] = vm;
            }
            vm.Status = m.Status ?? "";
            vm.Update(m);
            vms.Add(vm);
            lastDay = day;
            lastSender = m.SenderUser;
        }
        // What is waiting to be sent, drawn as queued bubbles at the foot of
        // the thread until the real messages arrive.
        var sentIds = msgs.Select(m => m.ClientId).ToHashSet();
        // Queued entries whose ClientId already came back from the server are skipped.
        var queued = await SendQueue.ForConvoAsync(_s.Settings, _s.Company.Id, convo);
        // Checked again after this await, for the same reason as above.
        if (_active != convo) return;
        foreach (var q in queued.Where(q => !sentIds.Contains(q.ClientId)))
        {
            vms.Add(new MessageVM
            {
                // A real message that lands replaces this, the ids cannot collide.
                Id = -Math.Abs(q.ClientId.GetHashCode()) - 1,
                Mine = true,
                Group = isGroup,
                Sender = _s.Me.Name,
                Day = vms.Count > 0 ? vms[^1].Day : "Today",
                ShowDay = false,
                First = false,
                Kind = "text",
                Text = q.Body,
                Body = q.Body,
                TimeText = q.QueuedAt.ToLocalTime().ToString("HH:mm"),
                Status = "queued",
            });
        }
        // Follow the feed while someone is already at the bottom; never
        // drag someone back down while they are reading older messages.
        var atBottom = Scroll.VerticalOffset >= Scroll.ScrollableHeight - 60;
        // atBottom is read before the swap, since new items change ScrollableHeight. Within 60 px
        // of the end counts as the bottom.
        Messages.ItemsSource = vms;
        // Loaded priority runs ScrollToEnd after the new items are laid out.
        if (atBottom || firstLoad || initialLoad) Dispatcher.BeginInvoke(() => Scroll.ScrollToEnd(), DispatcherPriority.Loaded);
        // ThumbRequested stops a second fetch on the next reload, since bubbles are reused.
        foreach (var v in vms.Where(v => v.IsImage && !v.ThumbRequested))
            _ = LoadThumbAsync(v);
        _ = LoadPinnedAsync(convo);

        // Catching the conversation up, so the unread badge clears; only
        // when there is something to clear.
        var last = msgs.LastOrDefault(m => m.SenderUser != _s.Me.UserId);
        // Only another person's message marks the read point. The Unread check avoids a request on
        // every reload.
        if (last != null && _all.FirstOrDefault(c => c.Id == convo)?.Unread > 0)
        {
            try { await _s.Chat.SeenAsync(convo, last.Id); } catch { }
        }
    }

    // ── pinned message ───────────────────────────────────────────────────────

    private async Task LoadPinnedAsync(string convo)
    {
        List<TalneNia.Core.ChatMessage> pinned;
        // A failed fetch is treated as no pins.
        try { pinned = await _s.Chat.PinnedAsync(convo); } catch { pinned = new(); }
        if (_active != convo) return;
        _pinned = pinned;
        ShowPinBar();
    }

    private void ShowPinBar()
    {
        if (_pinned.Count == 0)
        {
            PinBar.Visibility = Visibility.Collapsed;
            Messages.Margin = new Thickness(24, 4, 24, 4);
            return;
        }
        // Keeps the index in range when pins were removed since the last click.
        _pinIdx %= _pinned.Count;
        var m = _pinned[_pinIdx];
        PinBarName.Text = m.SenderUser == _s.Me.UserId ? "You" : m.SenderName;
        PinBarText.Text = StarredWindow.Snippet(m);
        PinBarCount.Text = _pinned.Count > 1 ? $"{_pinIdx + 1} of {_pinned.Count}" : "";
        PinBar.Visibility = Visibility.Visible;
        // The pin bar overlays the top of the scroll area, so the list is pushed down 52 px to
        // stay visible.
        Messages.Margin = new Thickness(24, 52, 24, 4);
    }

    private void OnPinBarClick(object sender, MouseButtonEventArgs e)
    {
        if (_pinned.Count == 0) return;
        // Scrolls to the current pin and then advances, so the bar shows where the next click
        // goes. With three pins, clicks go 1, 2, 3, 1.
        var m = _pinned[_pinIdx % _pinned.Count];
        _pinIdx++;
        ScrollToMessage(m.Id);
        ShowPinBar();
    }

    // ── editing your own message ─────────────────────────────────────────────

    private void OnEditMenu(object sender, RoutedEventArgs e)
    {
        if (VmOf(sender) is not { Deleted: false, Mine: true } vm) return;
        // Reply and edit share ReplyBar, so a pending reply is dropped.
        _replyTo = null;
        _editing = vm;
        ReplyBarName.Text = "Editing message";
        ReplyBarText.Text = vm.Body;
        ReplyBar.Visibility = Visibility.Visible;
        Motion.FadeIn(ReplyBar, 6, 180);
        Draft.Text = vm.Body;
        Draft.Focus();
        Draft.CaretIndex = Draft.Text.Length;
        UpdateSendIcon();
    }

    private async Task SaveEditAsync()
    {
        var vm = _editing;
        var body = Draft.Text.Trim();
        if (vm == null || body.Length == 0) return;
        // Unchanged text ends the edit without a request.
        if (body == vm.Body) { CancelEdit(); return; }
        try
        {
            await _s.Chat.EditAsync(vm.Id, body);
            // State is cleared only after success, so a failed save keeps the draft for retrying.
            _editing = null;
            ReplyBar.Visibility = Visibility.Collapsed;
            Draft.Clear();
            UpdateSendIcon();
            await ReloadAsync();
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not save: " + ex.Message, "TalneNia"); }
    }

    // ── pin a message, so the whole conversation sees it ─────────────────────

    private async void OnPinMessageMenu(object sender, RoutedEventArgs e)
    {
        if (VmOf(sender) is not { Deleted: false } vm) return;
        try { await _s.Chat.PinMessageAsync(vm.Id, !vm.PinnedMark); await ReloadAsync(); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not pin: " + ex.Message, "TalneNia"); }
    }

    private async void OnStarMenu(object sender, RoutedEventArgs e)
    {
        if (VmOf(sender) is not { Deleted: false } vm) return;
        try { await _s.Chat.StarAsync(vm.Id, !vm.StarredMark); await ReloadAsync(); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not star: " + ex.Message, "TalneNia"); }
    }

    private void OnSearchChat(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        new SearchWindow(_s, _active, TitleOf(_active), TitleOf, OpenAt) { Owner = Window.GetWindow(this) }.Show();
    }

    private void OnSearchAll(object sender, RoutedEventArgs e)
    {
        new SearchWindow(_s, null, "all chats", TitleOf, OpenAt) { Owner = Window.GetWindow(this) }.Show();
    }

    private void OnStarredList(object sender, RoutedEventArgs e)
    {
        new StarredWindow(_s, TitleOf, OpenAt) { Owner = Window.GetWindow(this) }.Show();
    }

    private async void OpenAt(string convo, long id)
    {
        // Reaching back lifts the page limit, so the target is there.
        _limitFor[convo] = 1000;
        // 1000 makes an older target likely to be on the page. Emptying _known rebuilds the
        // thread.
        _known.Clear();
        // Selecting the chat already open changes nothing, so that one is reloaded here instead.
        if (_active == convo) await ShowMessagesAsync(convo);
        else Open(convo);
        // Fixed wait for Open and ShowMessagesAsync. If the bubble is not there yet,
        // ScrollToMessage does nothing.
        await Task.Delay(1200);
        ScrollToMessage(id);
    }

    // Fetch the small preview of an image, once the bubble is on screen.
    private async Task LoadThumbAsync(MessageVM vm)
    {
        // Set before the await so a reload in the meantime does not start a second fetch.
        vm.ThumbRequested = true;
        try
        {
            var stream = await _s.Chat.OpenFileAsync(vm.Id, thumbnail: true);
            await using (stream)
            {
                var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // StreamSource is read from the current position, so the stream is rewound first.
                ms.Position = 0;
                var bytes = ms.ToArray();
                // The GIF signature starts with the bytes "GIF".
                var gif = bytes.Length > 6 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F';
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes now, so the memory stream is not needed afterwards and the frozen
                // image can cross threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                if (gif) vm.GifBytes = bytes;   // animates in the bubble
                vm.Thumb = bmp;
            }
        }
        catch (Exception) { vm.ThumbRequested = false; } // try again next time
    }
}
