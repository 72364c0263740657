using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalneNia.App.Services;
using TalneNia.Core;
using MaterialDesignThemes.Wpf;
using TalneNia;

namespace TalneNia.App.Views;

/// <summary>
/// The Groups screen. On top sit the groups this employee belongs to, with an Open chat button.
/// Below, "Find a group or create one". A company owner or admin can also decide here who may
/// create groups.
/// </summary>
public partial class GroupsView : UserControl
{
    /// <summary>
    /// Stays null until Init runs, so Refresh does nothing before then.
    /// </summary>
    private Session? _s;

    /// <summary>A company owner or a human admin: chief, they create groups and hand over rights.</summary>
    private bool IsCompanyAdmin => _s?.Me?.Role is "owner" or "admin";

    /// <summary>Opens the group chat with this id.</summary>
    private Action<string> _openChat = _ => { };

    private List<GroupInfo> _found = new();
    /// <summary>
    /// Set while Refresh writes the stored value into Who, so OnWho does not send that value back
    /// as a change.
    /// </summary>
    private bool _loading;

    public GroupsView()
    {
        InitializeComponent();
    }

    public void Init(Session session, Action<string> openChat)
    {
        _s = session;
        _openChat = openChat;
        _found = new();
        FoundCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs as async void, so a failed load is swallowed and the screen keeps what it showed
    /// before.
    /// </summary>
    public async void Refresh()
    {
        if (_s?.Groups == null) return;
        try
        {
            var (mine, canCreate) = await _s.Groups.MineAsync();
            Mine.ItemsSource = mine.Select(g => new GroupVM
            {
                Id = g.Id,
                Convo = g.Convo,
                Name = g.Name,
                Tag = g.MyRole == "admin" ? "Admin" : "",
                Sub = GroupVM.SubOf(g) + (g.Listed ? "" : " · hidden"),
            }).ToList();
            NoneText.Visibility = mine.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            NewButton.Visibility = canCreate ? Visibility.Visible : Visibility.Collapsed;
            WhoPanel.Visibility = IsCompanyAdmin ? Visibility.Visible : Visibility.Collapsed;
            _loading = true;
            // "admins" picks index 1 ("Only admins") and any other answer picks 0 ("Everyone"),
            // which follows the item order in the XAML.
            Who.SelectedIndex = await _s.Groups.WhoMayCreateAsync() == "admins" ? 1 : 0;
            _loading = false;

            // A search that is already shown runs again.
            if (FoundCard.Visibility == Visibility.Visible) await SearchAsync();
        }
        catch (Exception)
        {
            // Clears the flag here too, so a failed read does not leave the Who box ignoring the
            // user.
            _loading = false;
        }
    }

    private async Task SearchAsync()
    {
        _found = await _s!.Groups!.BrowseAsync(Query.Text.Trim());
        Found.ItemsSource = _found.Select(g => new GroupVM
        {
            Id = g.Id,
            Convo = g.Convo,
            Name = g.Name,
            Sub = GroupVM.SubOf(g) + (g.Archived ? " · archived" : ""),
            ActionText = g.State == "member" ? "Open chat"
                       : g.State == "requested" ? "Cancel request"
                       : g.JoinMode == "open" ? "Join"
                       : g.JoinMode == "request" ? "Ask to join"
                       : "Invite only",
            CanAct = g.State != "none" || g.JoinMode != "invite",
            CanManage = IsCompanyAdmin && g.State != "member",
        }).ToList();
        FoundNone.Visibility = _found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FoundCard.Visibility = Visibility.Visible;
    }

    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        try { await SearchAsync(); } catch (Exception ex) { Say(ex.Message); }
    }

    private void OnQueryKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnSearch(sender, e);
    }

    /// <summary>Opens the chat of a group we are in, cancels a pending request, or joins / asks to join.</summary>
    private async void OnFoundAction(object sender, RoutedEventArgs e)
    {
        // Tag is bound to Id and is unboxed as a long, so Id must stay a long.
        long id = (long)((Button)sender).Tag;
        var g = _found.First(x => x.Id == id);
        try
        {
            if (g.State == "member") { _openChat(g.Convo); return; }
            if (g.State == "requested") await _s!.Groups!.CancelRequestAsync(id);
            else if (await _s!.Groups!.JoinAsync(id) == "requested")
                Say("Your request was sent to the group's admins.");
            // Refresh also runs the visible search again, so the button text follows the new
            // state.
            Refresh();
        }
        catch (Exception ex) { Say(ex.Message); }
    }

    /// <summary>Opens the group's chat in the chat page.</summary>
    private void OnChat(object sender, RoutedEventArgs e)
    {
        long id = (long)((Button)sender).Tag;
        _openChat(GroupConvo(id));
    }

    /// <summary>The conversation id of a group's chat.</summary>
    private static string GroupConvo(long id) => "g" + id;

    /// <summary>The group page: who is in it, their jobs, requests, settings.</summary>
    private void OnManage(object sender, RoutedEventArgs e)
    {
        long id = (long)((Button)sender).Tag;
        // The callback updates this screen while the dialog is open. The Refresh after closing
        // also covers a group the user just left.
        var w = new GroupWindow(_s!, id, () => Refresh()) { Owner = Window.GetWindow(this) };
        w.ShowDialog();
        Refresh();
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        var w = new NewGroupWindow(_s!) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true) Refresh();
    }

    /// <summary>Saves who may create groups for this company.</summary>
    private async void OnWho(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _s?.Groups == null || Who.SelectedItem is not ComboBoxItem item) return;
        try { await _s.Groups.SetWhoMayCreateAsync((string)item.Tag); }
        catch (Exception ex) { Say(ex.Message); }
    }

    private void Say(string text) =>
        MessageBox.Show(Window.GetWindow(this), text, "TalneNia");
}
