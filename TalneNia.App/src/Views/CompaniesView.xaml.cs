/*
 * Drives a WPF panel that lists the user's companies, pending invitations, company search results
 * and contacts. Each item becomes a RowVM whose up to three button labels and async handlers are
 * fixed when the list is built. Init must run before RefreshAsync does anything, because it
 * supplies the session and two callbacks owned by the host. One shared OnRow handler reads the
 * clicked button's Tag to pick Do1, Do2 or Do3 from the row in its DataContext. Most actions call
 * the network and then rerun RefreshAsync, and errors from these paths end up as text in Note.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views;

/// <summary>One line in a list, with a word for each button it carries.</summary>
public sealed class RowVM
{
    public string Title { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Sub { get; init; } = "";
    /// <summary>
    /// An empty label collapses the matching button through the ActionNVisibility properties below,
    /// so a row shows only the actions given a label.
    /// </summary>
    public string Action1 { get; init; } = "";
    public string Action2 { get; init; } = "";
    public string Action3 { get; init; } = "";

    /// <summary>
    /// A handler may be left null, and OnRow then does nothing for that button.
    /// </summary>
    public Func<Task>? Do1 { get; init; }
    public Func<Task>? Do2 { get; init; }
    public Func<Task>? Do3 { get; init; }

    /// <summary>
    /// Both are recomputed from Title on every read.
    /// </summary>
    public string Initials => ChatsView.InitialsOf(Title);
    public Brush Avatar => ChatsView.ColorFor(Title);
    public Visibility Action1Visibility => Action1.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility Action2Visibility => Action2.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility Action3Visibility => Action3.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}

public partial class CompaniesView : UserControl
{
    /// <summary>
    /// Stays null until Init, which is why RefreshAsync checks it before loading.
    /// </summary>
    private Session _s = null!;
    /// <summary>
    /// No-op defaults keep these delegates awaitable before Init replaces them.
    /// </summary>
    private Func<long, Task> _switchTo = _ => Task.CompletedTask;
    private Func<Task> _changed = () => Task.CompletedTask;

    public CompaniesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// switchTo receives a company Id to open. companiesChanged is awaited after joining, leaving
    /// or registering, before this view reloads itself.
    /// </summary>
    public void Init(Session session, Func<long, Task> switchTo, Func<Task> companiesChanged)
    {
        _s = session;
        _switchTo = switchTo;
        _changed = companiesChanged;
    }

    /// <summary>
    /// Note is a single status line, so each message replaces the last and Say("") clears it.
    /// </summary>
    private void Say(string text) => Note.Text = text;

    // --- loading ---------------------------------------------------------------

    public async Task RefreshAsync()
    {
        if (_s is null) return;
        try
        {
            // With no company open this is 0, and that value is used to mark "this one" and to
            // hide Open.
            var current = _s.Company?.Id ?? 0;

            var mine = await _s.Network.CompaniesAsync();
            // Sub example: Members 1, HasHost true, HostSeenAgo 120, JoinRule "open" gives "1
            // person · host online · open to everyone". A null HostSeenAgo fails the < 300 pattern
            // and reads "host offline". Open is offered only for another company that has a host.
            // Only owners and admins get the join-rule toggle, and Do2 passes true exactly when
            // the rule is not "open", flipping it. Owners get no Leave.
            Mine.ItemsSource = mine.Select(c => new RowVM
            {
                Title = c.Name,
                Tag = c.Role + (c.Id == current ? " · this one" : ""),
                Sub = $"{c.Members} {(c.Members == 1 ? "person" : "people")}" +
                      $" · {(!c.HasHost ? "no host yet" : c.HostSeenAgo is < 300 ? "host online" : "host offline")}" +
                      $" · {(c.JoinRule == "open" ? "open to everyone" : "invite only")}",
                Action1 = c.Id == current ? "" : c.HasHost ? "Open" : "",
                Action2 = c.Role is "owner" or "admin"
                                ? c.JoinRule == "open" ? "Close to new people" : "Open to everyone"
                                : "",
                Action3 = c.Role == "owner" ? "" : "Leave",
                Do1 = () => _switchTo(c.Id),
                Do2 = async () => { await _s.Network.SetRuleAsync(c.Id, c.JoinRule != "open"); await RefreshAsync(); },
                Do3 = async () =>
                {
                    // Any answer but Yes returns before the network call, so nothing changes.
                    if (MessageBox.Show(Window.GetWindow(this), "Leave " + c.Name + "? You lose access to its chat and files.",
                            "TalneNia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    await _s.Network.LeaveAsync(c.Id);
                    await _changed();
                    await RefreshAsync();
                },
            }).ToList();
            // The empty-state note shows only when the user belongs to no company.
            NoCompanies.Visibility = mine.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var invites = await _s.Network.InvitationsAsync();
            // Invitation rows leave Action3 empty, so their third button stays hidden.
            Invites.ItemsSource = invites.Select(i => new RowVM
            {
                Title = i.CompanyName,
                Tag = i.Role,
                Sub = "Invited by " + i.InvitedBy,
                Action1 = "Join",
                Action2 = "Decline",
                Do1 = async () =>
                {
                    // true accepts the invitation, and Do2 below sends false to decline it.
                    await _s.Network.AnswerInvitationAsync(i.InviteId, true);
                    Say("You joined " + i.CompanyName + ".");
                    await _changed();
                    await RefreshAsync();
                },
                Do2 = async () => { await _s.Network.AnswerInvitationAsync(i.InviteId, false); await RefreshAsync(); },
            }).ToList();
            InvitesPanel.Visibility = invites.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // The last search reruns only after one has succeeded, so Joined flags stay current.
            // It uses whatever text is in Query now.
            if (_searched) await SearchAsync();
            await ShowContactsAsync();
        }
        catch (Exception ex) { Say(ex.Message); }
    }

    /// <summary>
    /// Exceptions are not caught here and reach the caller, either RefreshAsync or OnSearch. Tag
    /// example: Id 42, verified, not joined gives "ID 42 · ✓ verified", and the Join button is
    /// hidden once Joined is true.
    /// </summary>
    private async Task SearchAsync()
    {
        var found = await _s.Network.BrowseAsync(Query.Text.Trim());
        Found.ItemsSource = found.Select(c => new RowVM
        {
            Title = c.Name,
            Tag = $"ID {c.Id}" + (c.Verified ? " · ✓ verified" : "") + (c.Joined ? " · you are in" : ""),
            Sub = $"{c.Members} {(c.Members == 1 ? "person" : "people")}",
            Action1 = c.Joined ? "" : "Join",
            Action2 = "Report",
            Do1 = async () => { await _s.Network.JoinOpenAsync(c.Id); Say("You joined " + c.Name + "."); await _changed(); await RefreshAsync(); },
            Do2 = () => ReportAsync(c.Id, c.Name),
        }).ToList();
        FoundNone.Visibility = found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The card appears even for an empty result, with FoundNone explaining it.
        FoundCard.Visibility = Visibility.Visible;
        // Set last, so a failed browse leaves the flag as it was.
        _searched = true;
    }

    private async Task ShowContactsAsync()
    {
        var contacts = await _s.Network.ContactsAsync();
        Contacts.ItemsSource = contacts.Select(RowFor).ToList();
        ContactsCard.Visibility = contacts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool _searched;

    private RowVM RowFor(ContactInfo c)
    {
        // Any status other than the three named ones falls to the Blocked row. Decline, Cancel and
        // Remove all call RemoveContactAsync. Only incoming rows have a first button, and only
        // incoming and accepted rows offer Block.
        return c.Status switch
        {
            "incoming" => new RowVM
            {
                Title = c.Name,
                Sub = "Asks to be your contact",
                Action1 = "Accept",
                Action2 = "Decline",
                Action3 = "Block",
                Do1 = async () => { await _s.Network.AcceptContactAsync(c.UserId); await RefreshAsync(); },
                Do2 = async () => { await _s.Network.RemoveContactAsync(c.UserId); await RefreshAsync(); },
                Do3 = async () => { await _s.Network.BlockContactAsync(c.UserId); await RefreshAsync(); },
            },
            "outgoing" => new RowVM
            {
                Title = c.Name,
                Sub = "Waiting for their answer",
                Action2 = "Cancel",
                Do2 = async () => { await _s.Network.RemoveContactAsync(c.UserId); await RefreshAsync(); },
            },
            "accepted" => new RowVM
            {
                Title = c.Name,
                Sub = "Your contact",
                Action2 = "Remove",
                Action3 = "Block",
                Do2 = async () => { await _s.Network.RemoveContactAsync(c.UserId); await RefreshAsync(); },
                Do3 = async () => { await _s.Network.BlockContactAsync(c.UserId); await RefreshAsync(); },
            },
            _ => new RowVM
            {
                Title = c.Name,
                Sub = "Blocked",
                Action2 = "Unblock",
                Do2 = async () => { await _s.Network.UnblockContactAsync(c.UserId); await RefreshAsync(); },
            },
        };
    }

    // --- actions ---------------------------------------------------------------

    private async void OnRow(object sender, RoutedEventArgs e)
    {
        var row = (RowVM)((Button)sender).DataContext;
        var action = (string)((Button)sender).Tag;
        // Tag "1" picks Do1, "2" picks Do2, and every other value picks Do3.
        Func<Task>? run = action == "1" ? row.Do1 : action == "2" ? row.Do2 : row.Do3;
        if (run is null) return;
        // The old message is cleared first. Failures from the handler, including its follow-up
        // refresh, are caught here.
        try { Say(""); await run(); }
        catch (Exception ex) { Say(ex.Message); }
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = NewName.Text.Trim();
            // A checkbox that is unchecked or indeterminate passes false.
            await _s.Network.RegisterAsync(name, NewOpen.IsChecked == true);
            // The box is cleared only after registration succeeds, and name is kept for the
            // message.
            NewName.Clear();
            Say("\"" + name + "\" is registered. Open the host program on the PC that will keep it and choose it.");
            await _changed();
            await RefreshAsync();
        }
        catch (Exception ex) { Say(ex.Message); }
    }

    private async void OnJoinCode(object sender, RoutedEventArgs e)
    {
        try
        {
            // The join goes through the session rather than Network, and the code text is passed
            // untrimmed.
            var joined = await _s.JoinAsync(Code.Text);
            Code.Clear();
            Say("You joined " + joined.Name + ".");
            await _changed();
            await RefreshAsync();
        }
        catch (Exception ex) { Say(ex.Message); }
    }

    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        try { await SearchAsync(); }
        catch (Exception ex) { Say(ex.Message); }
    }

    private void OnQueryKey(object sender, KeyEventArgs ev)
    {
        // Enter reuses the search button's handler, and other keys do nothing.
        if (ev.Key == Key.Enter) OnSearch(sender, ev);
    }

    /// <summary>
    /// The modal dialog blocks until it closes, and the completed Task lets this method serve as a
    /// Func&lt;Task&gt; row handler. Thanks are shown only when the dialog returns true.
    /// </summary>
    private Task ReportAsync(long companyId, string companyName)
    {
        var window = new ReportCompanyWindow(_s.Network, companyId, companyName)
        {
            Owner = Window.GetWindow(this),
        };
        if (window.ShowDialog() == true)
            Say("Thank you - the report was sent.");
        return Task.CompletedTask;
    }

    private async void OnAskContact(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _s.Network.AskContactAsync(ContactEmail.Text.Trim());
            ContactEmail.Clear();
            // "accepted" means the contact exists at once, and any other result means a pending
            // request.
            Say(result == "accepted" ? "You are now in touch." : "Request sent. They need to accept it.");
            // Only the contacts list reloads here, not the companies or invitations.
            await ShowContactsAsync();
        }
        catch (Exception ex) { Say(ex.Message); }
    }
}
