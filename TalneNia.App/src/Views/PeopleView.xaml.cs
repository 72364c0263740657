/*
 * Init has to come first: it keeps the session and the open-chat callback, and Refresh does
 * nothing while the session has no chat service. Refresh asks that service for the company and
 * turns everyone but the caller into PersonVM rows. Each row's button passes the string in its Tag
 * to the callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalneNia.App.Services;

namespace TalneNia.App.Views;

public sealed class PersonVM
{
    /// <summary>The two-person chat with them.</summary>
    public string Convo { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Initials => ChatsView.InitialsOf(Name);
    public Brush Avatar => ChatsView.ColorFor(Name);
}

/// <summary>The company's roster: everyone else in it, online first, each a click from a chat.</summary>
public partial class PeopleView : UserControl
{
    private Session? _s;
    /// <summary>
    /// A no-op until Init, so a click before then does nothing.
    /// </summary>
    private Action<string> _openChat = _ => { };

    public PeopleView()
    {
        InitializeComponent();
    }

    public void Init(Session session, Action<string> openChat)
    {
        _s = session;
        _openChat = openChat;
    }

    /// <summary>A failed load keeps what was shown before.</summary>
    public async void Refresh()
    {
        if (_s?.Chat == null) return;
        try
        {
            var (me, people) = await _s.Chat.CompanyAsync();
            // Descending on a bool puts true, the online people, first; ThenBy sorts by name
            // inside each of the two groups.
            var others = people.Where(p => p.UserId != me.UserId).OrderByDescending(p => p.Online).ThenBy(p => p.Name).ToList();
            // Sub joins only the parts that are not empty: title "Lead", an empty role and online
            // give "Lead · Online".
            List.ItemsSource = others.Select(p => new PersonVM
            {
                Convo = MainWindow.DirectId(me.UserId, p.UserId),
                Name = p.Name,
                Sub = string.Join(" · ", new[] { p.Title, p.Role, p.Online ? "Online" : "" }.Where(x => x.Length > 0)),
            }).ToList();
            NoneText.Visibility = others.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception) { }
    }

    private void OnChat(object sender, RoutedEventArgs e) => _openChat((string)((Button)sender).Tag);
}
