/*
 * Handles the conversation list and the composer. This covers bubble entry animation, live events,
 * calls, searching, the multi-purpose send button, sending text with an offline queue fallback,
 * GIFs and attachments, reply and edit, copy, delete, pinning, muting, and clearing or deleting a
 * chat. _replyTo and _editing share the reply bar and are mutually exclusive; ClearReply resets
 * both. Methods that await a server call capture _active first, and after the await they check
 * whether it still names the same chat. Most actions end with ReloadAsync, which refreshes the
 * list and the open thread.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

public partial class ChatsView
{
    /// <summary>
    /// Units are binary. For example, 512 is "512 B", 5000 becomes "5 KB", 3145728 becomes "3.0
    /// MB", and 1 GiB and above uses two decimals.
    /// </summary>
    static string SizeText(long n) => n >= 1L << 30 ? $"{n / (1024.0 * 1024 * 1024):0.00} GB"
        : n >= 1 << 20 ? $"{n / 1048576.0:0.0} MB" : n >= 1 << 10 ? $"{n / 1024.0:0} KB" : $"{n} B";

    // A new bubble pops gently the first time it appears.
    void OnBubbleLoaded(object sender, RoutedEventArgs e)
    {
        // IsNew is cleared on first load, so a recycled or reloaded container for the same view
        // model does not pop again.
        if (sender is FrameworkElement el && el.DataContext is MessageVM vm && vm.IsNew)
        {
            vm.IsNew = false;
            Motion.Pop(el, vm.Mine);
        }
    }

    // A live event arrived: an open chat that was cleared is reset, and the list reloads.
    public void OnLive(string name, System.Text.Json.JsonElement data)
    {
        // Only a "cleared" event whose payload is an object with a convo field is inspected. Every
        // other event just triggers the reload below.
        if (name == "cleared" && data.ValueKind == System.Text.Json.JsonValueKind.Object
            && data.TryGetProperty("convo", out var c))
        {
            var convo = c.GetString();
            if (convo != null && convo == _active)
            {
                // Emptying _known makes the next ShowMessagesAsync rebuild all bubbles as an
                // initial load. Playback stops because the playing message may no longer exist.
                _known.Clear();
                StopAudio();
                // When hidden is true, the chat has left the list, so the thread closes and the
                // empty state shows.
                if (data.TryGetProperty("hidden", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.True)
                {
                    _active = null;
                    Thread.Visibility = Visibility.Collapsed;
                    Empty.Visibility = Visibility.Visible;
                }
            }
        }
        // Every live event reloads; ReloadAsync ignores the call if a reload is already running.
        _ = ReloadAsync();
    }

    // ── video/voice calls ────────────────────────────────────────────────────

    public bool InCall => _call is { IsLoaded: true };

    /// <summary>
    /// Conversations not found in the list get the generic title "Call".
    /// </summary>
    public string TitleOf(string convoId) =>
        _all.FirstOrDefault(c => c.Id == convoId)?.Title ?? "Call";

    /// <summary>
    /// Only one call window exists at a time. While it is loaded, it is activated and returned
    /// as-is, even if convoId names a different chat.
    /// </summary>
    public CallWindow OpenCall(string convoId, bool video = true)
    {
        if (_call is { IsLoaded: true }) { _call.Activate(); return _call; }
        var title = _all.FirstOrDefault(c => c.Id == convoId)?.Title ?? "Call";
        _call = new CallWindow(_s, convoId, title, video) { Owner = Window.GetWindow(this) };
        // Clearing the field on close lets the next call open a new window.
        _call.Closed += (_, _) => _call = null;
        _call.Show();
        return _call;
    }

    void OnVoiceCall(object sender, RoutedEventArgs e)
    {
        // A voice call is a call window opened with video off.
        if (_active != null) OpenCall(_active, false);
    }

    void OnVideoCall(object sender, RoutedEventArgs e)
    {
        if (_active != null) OpenCall(_active, true);
    }

    // ── searching the conversation list ──────────────────────────────────────

    void OnSearch(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // _s is set only in Init, so typing before that does not filter.
        if (_s != null) ApplyFilter();
    }

    // Fills the search box from outside and filters the list by it.
    public void SetSearch(string text)
    {
        Search.Text = text;
        if (_s != null) ApplyFilter();
    }

    // ── typing and sending ───────────────────────────────────────────────────

    void OnDraftKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Plain Enter sends. With any modifier held, the key is left unhandled for the text box.
        if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            e.Handled = true;
            _ = SendTextAsync();
        }
        // Escape ends an edit in progress; without one it does nothing here.
        if (e.Key == System.Windows.Input.Key.Escape && _editing != null)
        {
            e.Handled = true;
            CancelEdit();
        }
    }

    void OnDraftChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateSendIcon();

    // One button: send the text, save an edit, or record and send a voice message.
    void UpdateSendIcon()
    {
        // Returns early while SendIcon has not been created yet.
        if (SendIcon == null) return;
        // A recording in progress counts as content; whitespace-only text does not.
        var hasContent = Draft.Text.Trim().Length > 0 || _recorder != null;
        SendIcon.Kind = hasContent
            ? (_editing != null ? MaterialDesignThemes.Wpf.PackIconKind.Check : MaterialDesignThemes.Wpf.PackIconKind.Send)
            : MaterialDesignThemes.Wpf.PackIconKind.Microphone;
        // Recording takes priority for the tooltip, then editing versus sending, then the idle
        // microphone.
        SendButton.ToolTip = _recorder != null ? "Send this voice message"
            : hasContent ? (_editing != null ? "Save the change" : "Send") : "Record a voice message";
    }

    async void OnSendOrRecord(object sender, RoutedEventArgs e)
    {
        // The order matters: an active recording is sent first, typed text next, and only an empty
        // box starts a recording.
        if (_recorder != null) { await FinishRecordingAsync(true); return; }
        if (Draft.Text.Trim().Length > 0) { await SendTextAsync(); return; }
        StartRecording();
    }

    async Task SendTextAsync()
    {
        var text = Draft.Text.Trim();
        if (text.Length == 0 || _active == null) return;
        // While editing, the same key or button saves the edit instead of sending.
        if (_editing != null) { await SaveEditAsync(); return; }
        // The draft and reply are captured and cleared before the network call, so the next
        // message can be typed straight away.
        Draft.Clear();
        var convo = _active;
        // The client id is what ShowMessagesAsync later compares against, to drop the queued
        // bubble once the real message arrives.
        var clientId = Guid.NewGuid().ToString("N");
        long? quote = _replyTo?.Id;
        ClearReply();
        try
        {
            // Any failure here, from either the send or the reload, falls into queuing.
            await _s.Chat.SendAsync(convo, text, clientId, quote);
            await ReloadAsync();
        }
        catch (Exception)
        {
            // Offline: keep it in the queue and show it as waiting.
            try { await SendQueue.AddAsync(_s.Settings, _s.Company.Id, convo, clientId, text, quote); }
            catch (Exception ex)
            {
                // Not kept either: say so, and put the text back if its chat is open and the box empty.
                if (_active == convo && Draft.Text.Length == 0) Draft.Text = text;
                // The reply quote is not restored; only the text is.
                MessageBox.Show(Window.GetWindow(this), "Could not send or keep this message: " + ex.Message, "TalneNia");
                return;
            }
            // The note stays for 4 s. ContinueWith runs off the UI thread, so hiding the note goes
            // through the Dispatcher.
            UploadNote.Visibility = Visibility.Visible;
            UploadNote.Text = "No connection right now: this will be sent once it is back.";
            _ = Task.Delay(4000).ContinueWith(_ => Dispatcher.Invoke(() => UploadNote.Visibility = Visibility.Collapsed));
            // The redraw shows the new queued bubble, but only if its chat is still open.
            if (_active == convo) await ShowMessagesAsync(convo);
        }
    }

    void OnGif(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        // The picker sends on its own, quoting the pending reply if there is one. Only a confirmed
        // send clears the reply and reloads.
        var picker = new GifPickerWindow(_s, _active, _replyTo?.Id) { Owner = Window.GetWindow(this) };
        picker.ShowDialog();
        if (picker.Sent)
        {
            ClearReply();
            _ = ReloadAsync();
        }
    }

    async void OnAttach(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Send photos or files" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // The chat is captured so that switching chats during a long upload does not redirect the
        // remaining files.
        var convo = _active;
        foreach (var path in dlg.FileNames)
        {
            UploadNote.Visibility = Visibility.Visible;
            UploadNote.Text = "Sending " + Path.GetFileName(path) + "…";
            try
            {
                // The first file that sends clears the reply, so with three files only the first
                // quotes the message. A failed file shows an error and the loop continues.
                await _s.Chat.SendFileAsync(convo, path, null, _replyTo?.Id);
                ClearReply();
            }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), Path.GetFileName(path) + ": " + ex.Message, "TalneNia"); }
        }
        // The note is hidden and the list reloaded once, after all files are done.
        UploadNote.Visibility = Visibility.Collapsed;
        await ReloadAsync();
    }

    // ── replies, forwarding, copying, delete for everyone ────────────────────

    static MessageVM? VmOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as MessageVM;

    void OnForwardMenu(object sender, RoutedEventArgs e)
    {
        // Deleted messages cannot be forwarded.
        if (VmOf(sender) is not { Deleted: false } vm) return;
        // Only chats typed "direct" or "group" are offered as destinations.
        var destinations = _all.Where(c => c.Type is "direct" or "group").ToList();
        var win = new ForwardWindow(_s, vm.Id, vm.Snippet, destinations) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true) _ = ReloadAsync();
    }

    void OnReplyMenu(object sender, RoutedEventArgs e)
    {
        if (VmOf(sender) is not { Deleted: false } vm) return;
        // Starting a reply ends any edit first, because both use the reply bar.
        if (_editing != null) CancelEdit();
        _replyTo = vm;
        ReplyBarName.Text = vm.Mine ? "You" : vm.Sender;
        ReplyBarText.Text = vm.Snippet;
        ReplyBar.Visibility = Visibility.Visible;
        Motion.FadeIn(ReplyBar, 6, 180);
        Draft.Focus();
    }

    void OnCancelReply(object sender, RoutedEventArgs e) => ClearReply();

    /// <summary>
    /// Clears the reply. If an edit was in progress, it also ends it and empties the draft, which
    /// is why CancelEdit simply calls this.
    /// </summary>
    void ClearReply()
    {
        _replyTo = null;
        ReplyBar.Visibility = Visibility.Collapsed;
        if (_editing != null)
        {
            _editing = null;
            Draft.Clear();
            UpdateSendIcon();
        }
    }

    void CancelEdit() => ClearReply();

    void OnCopyMenu(object sender, RoutedEventArgs e)
    {
        // Only messages with a non-empty body can be copied; clipboard errors are ignored.
        if (VmOf(sender) is { Body.Length: > 0 } vm)
        {
            try { Clipboard.SetText(vm.Body); } catch { }
        }
    }

    // ── delete a message for everyone in the chat ────────────────────────────

    async void OnDeleteMenu(object sender, RoutedEventArgs e)
    {
        // Only your own messages can be deleted.
        if (VmOf(sender) is not { Mine: true } vm) return;
        if (MessageBox.Show(Window.GetWindow(this), "Delete this message for everyone in the chat? Its text or file is removed from the company's host.",
            "TalneNia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await _s.Chat.DeleteAsync(vm.Id); await ReloadAsync(); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not delete: " + ex.Message, "TalneNia"); }
    }

    // ── pin a conversation to the top of the list ────────────────────────────

    void OnMore(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        // Deleting a chat is not offered for groups.
        DeleteChatItem.Visibility = _all.FirstOrDefault(c => c.Id == _active)?.Type == "group"
            ? Visibility.Collapsed : Visibility.Visible;
        // The menu labels reflect the current pin and mute state.
        PinChatItem.Header = _all.FirstOrDefault(c => c.Id == _active)?.Pinned ?? false ? "Unpin chat" : "Pin chat";
        MuteChatItem.Header = _s.IsMuted(_active) ? "Unmute chat" : "Mute chat";
        MoreButton.ContextMenu.PlacementTarget = MoreButton;
        MoreButton.ContextMenu.IsOpen = true;
    }

    void OnPinMenu(object sender, RoutedEventArgs e)
    {
        // The new pin state is the opposite of what the list item shows.
        if ((sender as FrameworkElement)?.DataContext is ConversationVM vm)
            _ = PinChatAsync(vm.Id, !vm.Pinned);
    }

    void OnPinActive(object sender, RoutedEventArgs e)
    {
        // A conversation missing from _all compares as not pinned, so this pins it.
        if (_active != null)
            _ = PinChatAsync(_active, _all.FirstOrDefault(c => c.Id == _active)?.Pinned != true);
    }

    async void OnMuteActive(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        try
        {
            // Muting toggles the current state; the notification state is then refreshed from the
            // session.
            await _s.Chat.MuteAsync(_active, !_s.IsMuted(_active));
            await _s.RefreshNotifyStateAsync();
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not do that: " + ex.Message, "TalneNia"); }
    }

    async Task PinChatAsync(string convo, bool pin)
    {
        // The list is reloaded so the new pin order shows.
        try { await _s.Chat.PinAsync(convo, pin); await ReloadAsync(); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not do that: " + ex.Message, "TalneNia"); }
    }

    // ── clearing or deleting a conversation, for this user only ──────────────

    void OnClearMenu(object sender, RoutedEventArgs e)
    {
        // Clear and delete share one flow; the last argument chooses delete.
        if ((sender as FrameworkElement)?.DataContext is ConversationVM vm)
            _ = ClearChatAsync(vm.Id, vm.Title, false);
    }

    void OnDeleteChatMenu(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ConversationVM vm)
            _ = ClearChatAsync(vm.Id, vm.Title, true);
    }

    void OnClearActive(object sender, RoutedEventArgs e)
    {
        // For the open chat, the title is taken from the header.
        if (_active != null) _ = ClearChatAsync(_active, HeadTitle.Text, false);
    }

    void OnDeleteActive(object sender, RoutedEventArgs e)
    {
        if (_active != null) _ = ClearChatAsync(_active, HeadTitle.Text, true);
    }

    async Task ClearChatAsync(string convo, string title, bool delete)
    {
        // Only the wording differs between groups and direct chats.
        var isGroup = _all.FirstOrDefault(c => c.Id == convo)?.Type == "group";
        var question = (delete ? "Delete the chat with " + title + "?" : "Clear the chat with " + title + "?")
            + "\n\nEvery message, photo, file and voice message in it is removed for you, on all your devices."
            + (isGroup ? "\nThe other people in the group keep everything." : "\n" + title + " keeps their own copy; nothing is removed for them.")
            + "\n\nThis cannot be undone.";
        // Anything but OK cancels.
        if (MessageBox.Show(Window.GetWindow(this), question, "TalneNia",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            await _s.Chat.ClearAsync(convo, delete);
            // This has to run before _known is cleared below, because ForgetMedia finds the cached
            // voice files through _known.
            ForgetMedia(convo);
            if (_active == convo)
            {
                _known.Clear();
                StopAudio();
                ClearReply();
                // Deleting closes the thread. Clearing keeps it open with an empty message list.
                if (delete)
                {
                    _active = null;
                    Thread.Visibility = Visibility.Collapsed;
                    Empty.Visibility = Visibility.Visible;
                }
                else Messages.ItemsSource = new List<MessageVM>();
            }
            await ReloadAsync();
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Could not do that: " + ex.Message, "TalneNia"); }
    }

    // Voice messages of the open chat that were saved for playing are removed too.
    void ForgetMedia(string convo)
    {
        // _known holds only the open chat's messages, so other chats have no cached files to find
        // here.
        if (_active != convo) return;
        foreach (var id in _known.Keys)
        {
            // Remove both drops the cache entry and returns the path; deletion errors are ignored.
            if (_audioFiles.Remove(id, out var path))
            {
                try { File.Delete(path); } catch { }
            }
        }
    }
}
