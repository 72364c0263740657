/*
 * Holds one row of a conversation list for data binding. The data is set once through init
 * properties, and the other properties derive display text and visibilities from it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

public sealed class ConversationVM
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Preview { get; init; } = "";
    public string Time { get; init; } = "";
    public int UnreadCount { get; init; }
    /// <summary>
    /// A count of 150 shows "99+", while 7 shows "7".
    /// </summary>
    public string Unread => UnreadCount > 99 ? "99+" : UnreadCount.ToString();
    public Visibility UnreadVisibility => UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string Initials => ChatsView.InitialsOf(Title);
    public System.Windows.Media.Brush Avatar => ChatsView.ColorFor(Title);
    public bool IsGroup { get; init; }
    public bool Pinned { get; init; }
    public string PinHeader => Pinned ? "Unpin chat" : "Pin chat";
    public Visibility PinVisibility => Pinned ? Visibility.Visible : Visibility.Collapsed;
    public bool Online { get; init; }
    /// <summary>
    /// A group never shows the online dot, even when Online is true.
    /// </summary>
    public Visibility OnlineVisibility => Online && !IsGroup ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DeleteChatVisibility => IsGroup ? Visibility.Collapsed : Visibility.Visible;
}
