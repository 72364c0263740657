using System.Windows;
using TalneNia.App.Services;

namespace TalneNia.App.Views;

/// <summary>The way in: signs this PC in to the account, then the start goes on to the main window.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Email.Focus();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        if (Email.Text.Trim().Length == 0 || Password.Password.Length == 0) return;
        // Disabled while the website answers, so a second press does not sign in twice.
        SignIn.IsEnabled = false;
        Error.Text = "";
        try
        {
            using (var session = new Session(App.Settings))
                await session.SignInAsync(Email.Text.Trim(), Password.Password);
            // Signed in now, so the start shows the main window and closes this one.
            App.ShowStart();
        }
        catch (Exception ex)
        {
            Error.Text = ex.Message;
            SignIn.IsEnabled = true;
        }
    }
}
