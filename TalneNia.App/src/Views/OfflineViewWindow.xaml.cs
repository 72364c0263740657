using System.Windows;
using System.Windows.Controls;
using TalneNia.App.Services;

namespace TalneNia.App.Views;

/// <summary>The chats as they were at the last connection, read from the offline cache; nothing can be sent.</summary>
public partial class OfflineViewWindow : Window
{
    private readonly OfflineData _data;

    public OfflineViewWindow(OfflineData data)
    {
        InitializeComponent();
        _data = data;
        Title = (data.CompanyName ?? "TalneNia") + " · offline";
        Saved.Text = $"Offline copy from {data.SavedAt.ToLocalTime():d MMM HH:mm}. New messages show once the host can be reached.";
        Conversations.ItemsSource = data.Conversations;
    }

    private void OnPick(object sender, SelectionChangedEventArgs e)
    {
        // A chat that was listed but never opened has no messages kept.
        Messages.ItemsSource = Conversations.SelectedItem is OfflineConvo c && _data.Messages.TryGetValue(c.Id, out var list)
            ? list : null;
        if (Messages.Items.Count > 0) Messages.ScrollIntoView(Messages.Items[^1]);
    }
}
