using System.Windows;
using System.Windows.Input;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

/// <summary>A message in a list of found or starred ones; opening it goes to it in its chat.</summary>
public sealed class MessageHit
{
    public string Convo { get; init; } = "";
    public long Id { get; init; }
    /// <summary>Chat · sender · time.</summary>
    public string Head { get; init; } = "";
    public string Text { get; init; } = "";

    public static MessageHit From(ChatMessage m, Func<string, string> titleOf) => new()
    {
        Convo = m.Convo,
        Id = m.Id,
        Head = $"{titleOf(m.Convo)} · {m.SenderName} · {m.SentAt:d MMM HH:mm}",
        Text = StarredWindow.Snippet(m),
    };
}

/// <summary>Finds messages by their words, in one chat or in all of them.</summary>
public partial class SearchWindow : Window
{
    private readonly Session _s;
    private readonly string? _convo;
    private readonly Func<string, string> _titleOf;
    private readonly Action<string, long> _openAt;

    /// <summary>convo null searches every chat; scope names what is searched.</summary>
    public SearchWindow(Session session, string? convo, string scope, Func<string, string> titleOf, Action<string, long> openAt)
    {
        InitializeComponent();
        _s = session;
        _convo = convo;
        _titleOf = titleOf;
        _openAt = openAt;
        Title = "Search in " + scope;
        Loaded += (_, _) => Query.Focus();
    }

    private async void OnQueryKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Query.Text.Trim().Length == 0) return;
        Note.Text = "Searching…";
        try
        {
            var found = await _s.Chat!.SearchAsync(Query.Text.Trim(), _convo);
            Results.ItemsSource = found.Select(m => MessageHit.From(m, _titleOf)).ToList();
            Note.Text = found.Count == 0 ? "Nothing found." : found.Count == 1 ? "One message" : $"{found.Count} messages";
        }
        catch (Exception ex) { Note.Text = "Could not search: " + ex.Message; }
    }

    private void OnResultKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnOpen(sender, e);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (Results.SelectedItem is MessageHit h) _openAt(h.Convo, h.Id);
    }
}
