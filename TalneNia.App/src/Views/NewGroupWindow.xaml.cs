/*
 * Hands the form to the session's group service. A blank name is refused before any call;
 * otherwise the trimmed name and description, the listed box and the Tag of the chosen join item
 * are passed on.
 */
using System.Windows;
using System.Windows.Controls;
using TalneNia.App.Services;

namespace TalneNia.App.Views;

/// <summary>Makes a group; its maker is its first admin. Closes with true once the group exists.</summary>
public partial class NewGroupWindow : Window
{
    private readonly Session _s;

    public NewGroupWindow(Session session)
    {
        InitializeComponent();
        _s = session;
        Loaded += (_, _) => NameBox.Focus();
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        if (NameBox.Text.Trim().Length == 0) { Error.Text = "Give the group a name."; return; }
        // Off while the call runs, so a second click cannot send the form twice; only a failure
        // turns it back on.
        Create.IsEnabled = false;
        Error.Text = "";
        try
        {
            // With no join item chosen, reading its Tag throws inside the try, and the message
            // lands in Error.
            await _s.Groups!.CreateAsync(NameBox.Text.Trim(), DescBox.Text.Trim(), ListedBox.IsChecked == true,
                (string)((ComboBoxItem)JoinBox.SelectedItem).Tag);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Error.Text = ex.Message;
            Create.IsEnabled = true;
        }
    }
}
