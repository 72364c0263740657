/*
 * Shows one group in a window and lets the viewer act on it through the session's group service.
 * LoadAsync fetches the group detail and the company's people, then fills every panel, with
 * visibility set from the viewer's group role and company role. Each action handler takes a user
 * id from the clicked button's Tag and runs its call through Do, which clears the error, calls the
 * changed callback and reloads. Leaving is handled on its own path: it asks for confirmation and
 * then closes the window. Failures show in the Error text instead of being thrown.
 */
using System.Windows;
using System.Windows.Controls;
using TalneNia.App.Services;
using TalneNia.Core;
using MaterialDesignThemes.Wpf;
using TalneNia;

namespace TalneNia.App.Views;

/// <summary>
/// Row model shared by the member, request and addable-people lists; request and addable rows set
/// only UserId and Name.
/// </summary>
public sealed class GroupPersonVM
{
    public long UserId { get; init; }
    public string Name { get; init; } = "";
    public string RoleText { get; init; } = "";
    public string RoleAction { get; init; } = "";
    public bool CanManage { get; init; }
    public bool CanRemove { get; init; }
    /// <summary>
    /// Bindable visibility derived from the flag, so a false flag collapses the button.
    /// </summary>
    public Visibility ManageVisibility => CanManage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoveVisibility => CanRemove ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// One group: who is in it, who is asking to get in, who is not in it yet, how the door works,
/// who may post, and what the group is called. The company's owner and admins and the group's
/// admins may change these; members may leave.
/// </summary>
public partial class GroupWindow : Window
{
    private readonly Session _s;
    private readonly long _id;
    private readonly Action _changed;
    private GroupDetail? _detail;
    private bool _loading;

    /// <summary>
    /// The changed callback runs after each successful change so the caller can refresh its own
    /// view; loading waits for the Loaded event.
    /// </summary>
    public GroupWindow(Session session, long groupId, Action changed)
    {
        _s = session;
        _id = groupId;
        _changed = changed;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Returns the string Tag of the selected ComboBoxItem; OnSave sends these tags as the join,
    /// invite and post settings.
    /// </summary>
    private static string Pick(ComboBox box) =>
        (string)((ComboBoxItem)box.SelectedItem).Tag;

    /// <summary>
    /// If no tag matches, the selection is left as it was; if several match, the last one wins.
    /// </summary>
    private static void Select(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items)
            if ((string)item.Tag == tag) box.SelectedItem = item;
    }

    private async Task LoadAsync()
    {
        try
        {
            _loading = true;
            var d = _detail = await _s.Groups!.DetailAsync(_id);
            var g = d.Group;
            var me = _s.Me!;
            // A company admin who is only a plain member of the group still gets manage rights,
            // because either role is enough.
            bool manage = g.MyRole == "admin" || me.Role is "owner" or "admin";
            // && binds tighter than ||, so this is manage, or invite-by-members together with the
            // viewer being in the group.
            bool canAdd = manage || g.InviteBy == "members" && g.MyRole != null;

            Title = g.Name;
            Heading.Text = g.Name + (g.Archived ? " (archived)" : "");
            About.Text = g.Description;

            // When the member list is withheld (null), the header falls back to the group's member
            // count and PeopleHidden is shown.
            PeopleTitle.Text = $"People ({d.Members?.Count ?? g.Members})";
            People.ItemsSource = d.Members?.Select(m => new GroupPersonVM
            {
                UserId = m.UserId,
                Name = m.Name + (m.UserId == me.UserId ? " (you)" : ""),
                RoleText = m.Role == "admin" ? "Admin" : "",
                RoleAction = m.Role == "admin" ? "Make member" : "Make admin",
                CanManage = manage && !g.Archived,
                CanRemove = manage && m.UserId != me.UserId,
            }).ToList();
            PeopleHidden.Visibility = d.Members == null ? Visibility.Visible : Visibility.Collapsed;

            // A null request list makes the comparison false, which collapses the panel.
            RequestsPanel.Visibility = d.Requests?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Requests.ItemsSource = d.Requests?.Select(r => new GroupPersonVM { UserId = r.UserId, Name = r.Name }).ToList();

            // Who could be added: the company, minus those already in the group.
            var inGroup = d.Members?.Select(m => m.UserId).ToHashSet() ?? new HashSet<long>();
            // When Members is null, inGroup is empty and so every company person is offered.
            var addable = (await _s.Chat.CompanyAsync()).people
                .Where(p => !inGroup.Contains(p.UserId))
                .Select(p => new GroupPersonVM { UserId = p.UserId, Name = p.Name }).ToList();
            AddWho.ItemsSource = addable;
            AddPanel.Visibility = canAdd && !g.Archived && addable.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // How the door works and who posts: owner and admins.
            SettingsPanel.Visibility = manage ? Visibility.Visible : Visibility.Collapsed;
            NameBox.Text = g.Name;
            DescBox.Text = g.Description;
            ListedBox.IsChecked = g.Listed;
            Select(JoinBox, g.JoinMode);
            Select(InviteBox, g.InviteBy);
            Select(PostBox, g.PostBy);
            ArchiveButton.Content = g.Archived ? "Bring the group back" : "Archive the group";

            LeaveButton.Visibility = g.MyRole != null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Error.Text = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Does one change and then draws the page again.</summary>
    private async Task Do(Func<Task> action)
    {
        Error.Text = "";
        try
        {
            await action();
            _changed();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error.Text = ex.Message;
        }
    }

    private void OnLetIn(object sender, RoutedEventArgs e)
    {
        // Each row's button Tag holds that person's UserId as a long.
        long u = (long)((Button)sender).Tag;
        _ = Do(() => _s.Groups!.AnswerAsync(_id, u, true));
    }

    private void OnDecline(object sender, RoutedEventArgs e)
    {
        long u = (long)((Button)sender).Tag;
        _ = Do(() => _s.Groups!.AnswerAsync(_id, u, false));
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        long u = (long)((Button)sender).Tag;
        _ = Do(() => _s.Groups!.RemoveAsync(_id, u));
    }

    private void OnRole(object sender, RoutedEventArgs e)
    {
        long u = (long)((Button)sender).Tag;
        // The current role comes from the last loaded detail; if the user isn't found, now is null
        // and the call promotes them to admin.
        string? now = _detail?.Members?.FirstOrDefault(m => m.UserId == u)?.Role;
        _ = Do(() => _s.Groups!.SetRoleAsync(_id, u, now == "admin" ? "member" : "admin"));
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // Does nothing when nothing is picked or the selected value is not a long.
        if (AddWho.SelectedValue is not long u) return;
        _ = Do(() => _s.Groups!.AddAsync(_id, u));
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _ = Do(() => _s.Groups!.UpdateAsync(_id, NameBox.Text.Trim(), DescBox.Text.Trim(), ListedBox.IsChecked == true,
            Pick(JoinBox), Pick(InviteBox), Pick(PostBox)));
    }

    private void OnArchive(object sender, RoutedEventArgs e)
    {
        // Toggles archiving: a detail that is missing or not archived sends true.
        _ = Do(() => _s.Groups!.ArchiveAsync(_id, _detail?.Group.Archived != true));
    }

    private async void OnLeave(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Leave this group? You lose its chat and folder until you are added again.",
                "TalneNia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _s.Groups!.LeaveAsync(_id);
            _changed();
            // Closes instead of reloading, since the viewer is no longer in the group.
            Close();
        }
        catch (Exception ex)
        {
            Error.Text = ex.Message;
        }
    }
}
