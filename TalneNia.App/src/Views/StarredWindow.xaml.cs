/*
 * Shows this person's starred messages from every chat, loaded once the window appears, each
 * turned into a MessageHit whose heading comes from the caller's titleOf; opening one passes its
 * chat and id to the caller's openAt. Snippet also gives the text line of search hits.
 */
using System.Windows;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

/// <summary>The messages this person starred, in every chat; opening one goes to it.</summary>
public partial class StarredWindow : Window
{
    private readonly Action<string, long> _openAt;

    public StarredWindow(Session session, Func<string, string> titleOf, Action<string, long> openAt)
    {
        InitializeComponent();
        _openAt = openAt;
        // Any failure while loading, the request included, is caught here and shown in Note
        // instead of the list.
        Loaded += async (_, _) =>
        {
            try
            {
                var starred = await session.Chat!.StarredAsync();
                Results.ItemsSource = starred.Select(m => MessageHit.From(m, titleOf)).ToList();
                Note.Text = starred.Count == 0 ? "No starred messages. Star one from its menu." : "Double-click one to go to it.";
            }
            catch (Exception ex) { Note.Text = "Could not load: " + ex.Message; }
        };
    }

    /// <summary>One line for a message: its text, or what kind of file it carries.</summary>
    public static string Snippet(ChatMessage m) =>
        m.Deleted ? "Message deleted"
        : m.Kind switch
        {
            "text" => (m.Body ?? "").ReplaceLineEndings(" "),
            "image" => "📷 Photo",
            "video" => "🎬 Video",
            "audio" => "🎤 Voice message",
            _ => "📎 " + m.FileName,
        };

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // With nothing selected, opening does nothing.
        if (Results.SelectedItem is MessageHit h) _openAt(h.Convo, h.Id);
    }
}
