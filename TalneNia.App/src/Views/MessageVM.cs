/*
 * Holds the display state of one chat message bubble for WPF binding. Init-only properties set at
 * construction describe the sender, kind, reply, forward and layout. The mutable parts (text,
 * body, status, edit/pin/star marks, thumbnail, GIF bytes and voice playback) raise
 * PropertyChanged when set. Many bound properties are computed from these fields, so each setter
 * also raises the names of the computed properties that read its field. Update copies a server
 * ChatMessage onto an existing instance, and the Thumb and audio setters are driven from outside
 * as media loads and plays.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TalneNia.Core;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;

namespace TalneNia.App.Views;

public sealed class MessageVM : INotifyPropertyChanged
{
    public long Id { get; init; }
    public string Sender { get; init; } = "";

    private string _text = "";
    public string Text
    {
        get => _text;
        // TextVisibility is raised as well because empty text collapses the text block.
        set { if (_text != value) { _text = value; Raise(nameof(Text)); Raise(nameof(TextVisibility)); } }
    }

    public bool Mine { get; init; }
    public bool Group { get; init; }
    public string Kind { get; init; } = "text";
    public bool First { get; init; }
    public bool ShowDay { get; init; }
    public string Day { get; init; } = "";
    /// <summary>
    /// Video counts as a file attachment here; FileIcon only swaps its icon.
    /// </summary>
    public bool IsFile => Kind == "file" || Kind == "video";
    public bool IsImage => Kind == "image";
    public bool IsAudio => Kind == "audio";
    public string FileName { get; init; } = "";
    public string FileInfo { get; init; } = "";
    public bool Deleted { get; init; }
    private bool _edited, _pinnedMark, _starred;
    public string TimeAndStatus
    {
        get
        {
            // Example: a starred, edited message of our own with TimeText "10:42" and status
            // "seen" gives "★  edited  ·  10:42  ✓✓". Ticks appear only on own messages, and any
            // status other than queued, seen or delivered shows a single tick.
            return (_starred ? "★  " : "") + (_pinnedMark ? "📌  " : "")
                + (_edited ? "edited  ·  " : "")
                + TimeText
                + (Mine ? (_status == "queued" ? "  🕐" : _status == "seen" || _status == "delivered" ? "  ✓✓" : "  ✓") : "");
        }
    }
    private string _status = "";
    public string Status
    {
        get => _status;
        // TimeAndStatus is the only property that reads the status, so it is the only name raised.
        set { if (_status != value) { _status = value; Raise(nameof(TimeAndStatus)); } }
    }
    public bool IsNew { get; set; }
    public string TimeText { get; init; } = "";

    // Editable / deletable state
    private string _body = "";
    public string Body
    {
        get => _body;
        // Snippet returns Body for text messages, so it is raised alongside.
        set { if (_body != value) { _body = value; Raise(nameof(Body)); Raise(nameof(Snippet)); } }
    }
    public bool EditedMark
    {
        get => _edited;
        set { if (_edited != value) { _edited = value; Raise(nameof(TimeAndStatus)); } }
    }
    public bool PinnedMark
    {
        get => _pinnedMark;
        set { if (_pinnedMark != value) { _pinnedMark = value; Raise(nameof(TimeAndStatus)); Raise(nameof(PinMenuText)); } }
    }
    public bool StarredMark
    {
        get => _starred;
        set { if (_starred != value) { _starred = value; Raise(nameof(TimeAndStatus)); Raise(nameof(StarMenuText)); } }
    }
    public string PinMenuText => _pinnedMark ? "Unpin from chat" : "Pin to chat";
    public string StarMenuText => _starred ? "Remove star" : "Star";
    public Visibility EditVisibility
        => Mine && !Deleted && Kind == "text" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MarkVisibility => Deleted ? Visibility.Collapsed : Visibility.Visible;

    // Refresh a message from its latest server state.
    public void Update(ChatMessage m)
    {
        // Deleted is init-only, so once a message is built as deleted, later server edits, pins
        // and stars are ignored.
        if (Deleted) return;
        // A null server body becomes empty text, which collapses the text block through
        // TextVisibility.
        Text = m.Body ?? "";
        Body = m.Body ?? "";
        EditedMark = m.EditedAt != null;
        PinnedMark = m.PinnedAt != null;
        StarredMark = m.Starred;
    }

    // Forward support: whether the message was forwarded.
    public bool Forwarded { get; init; }
    public Visibility ForwardedVisibility => (Forwarded && !Deleted) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ForwardVisibility => Deleted ? Visibility.Collapsed : Visibility.Visible;

    // Reply support
    public long ReplyToId { get; init; }
    public string ReplyName { get; init; } = "";
    public string ReplyText { get; init; } = "";
    /// <summary>
    /// Visibility depends on ReplyName being non-empty, not on ReplyToId.
    /// </summary>
    public Visibility ReplyVisibility
        => ReplyName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DeleteVisibility => (Mine && !Deleted) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Short text describing this message.</summary>
    public string Snippet => Deleted ? "Message deleted" : Kind switch
    {
        "text" => Body,
        "image" => "📷 Photo",
        "video" => "🎬 Video",
        "audio" => "🎤 Voice message",
        _ => "📎 " + FileName,
    };

    public HorizontalAlignment Align => Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public Visibility DayVisibility => ShowDay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The sender name shows only on the first bubble of a run from someone else in a group chat.
    /// </summary>
    public Visibility SenderVisibility => (!Mine && Group && First) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TextVisibility => (IsFile || IsImage || IsAudio || Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FileVisibility => IsFile ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ImageVisibility => IsImage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AudioVisibility => IsAudio ? Visibility.Visible : Visibility.Collapsed;
    public Brush Bubble => ChatsView.BubbleBrush(Mine);
    public Brush SenderBrush => ChatsView.ColorFor(Sender);
    public MaterialDesignThemes.Wpf.PackIconKind FileIcon
        => Kind == "video" ? MaterialDesignThemes.Wpf.PackIconKind.Video : MaterialDesignThemes.Wpf.PackIconKind.File;
    /// <summary>
    /// The CornerRadius order is top-left, top-right, bottom-right, bottom-left. The first bubble
    /// of a run gets a 3-pixel top corner on the sender's side: right for own messages, left for
    /// others.
    /// </summary>
    public CornerRadius Corners => Mine
        ? new CornerRadius(10, First ? 3 : 10, 10, 10)
        : new CornerRadius(First ? 3 : 10, 10, 10, 10);

    // Media: a thumbnail or GIF bytes.
    private ImageSource? _thumb;
    public ImageSource? Thumb
    {
        get => _thumb;
        // The GifBytes setter raises nothing, so bindings to GifStream, GifVisibility and
        // StillVisibility refresh only when Thumb is set.
        set { _thumb = value; Raise(nameof(Thumb)); Raise(nameof(ThumbLoadingVisibility)); Raise(nameof(GifStream)); Raise(nameof(GifVisibility)); Raise(nameof(StillVisibility)); }
    }
    public Visibility ThumbLoadingVisibility => _thumb != null ? Visibility.Collapsed : Visibility.Visible;
    public bool ThumbRequested { get; set; }

    /// <summary>Animated-GIF bytes for an image message, or null.</summary>
    public byte[]? GifBytes { get; set; }
    /// <summary>
    /// Each read creates a new MemoryStream over the same bytes, so every consumer gets its own
    /// stream starting at position zero.
    /// </summary>
    public Stream? GifStream => GifBytes != null ? new MemoryStream(GifBytes) : null;
    public Visibility GifVisibility => GifBytes != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StillVisibility => GifBytes != null ? Visibility.Collapsed : Visibility.Visible;

    // Voice message player state
    private bool _playing;
    public bool Playing { get => _playing; set { _playing = value; Raise(nameof(PlayIcon)); Raise(nameof(AudioClock)); } }
    public MaterialDesignThemes.Wpf.PackIconKind PlayIcon => _playing
        ? MaterialDesignThemes.Wpf.PackIconKind.Pause : MaterialDesignThemes.Wpf.PackIconKind.Play;
    private double _progress;
    public double Progress { get => _progress; set { _progress = value; Raise(nameof(Progress)); } }
    private TimeSpan _length, _position;
    public TimeSpan Length { get => _length; set { _length = value; Raise(nameof(AudioClock)); } }
    public TimeSpan Position { get => _position; set { _position = value; Raise(nameof(AudioClock)); } }
    /// <summary>
    /// TotalMinutes is truncated so durations past an hour keep counting minutes. For example, 75
    /// seconds shows "1:15" and 65 minutes shows "65:00".
    /// </summary>
    private static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    /// <summary>
    /// Shows the position while playing or after playback has moved. Otherwise it shows the total
    /// length once known, and falls back to a label before then.
    /// </summary>
    public string AudioClock => (_position > TimeSpan.Zero || _playing) ? Clock(_position)
        : _length > TimeSpan.Zero ? Clock(_length) : "Voice message";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
