using System.Windows;
using System.Windows.Controls;
using TalneNia.App.Services;

namespace TalneNia.App.Views;

/// <summary>Who is calling, before the call is answered: the caller's avatar and their place in the company.</summary>
public partial class PreviewView : UserControl
{
    public PreviewView(Session session, string convo, long caller)
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Looked up in the roster; an unknown caller or a failed look-up leaves the "?".
            try
            {
                var (_, people) = await session.Chat!.CompanyAsync();
                if (people.FirstOrDefault(p => p.UserId == caller) is not { } p) return;
                Initials.Text = ChatsView.InitialsOf(p.Name);
                Avatar.Background = ChatsView.ColorFor(p.Name);
                Detail.Text = p.Title.Length > 0 ? p.Title : p.Role;
            }
            catch (Exception) { }
        };
    }
}
