using System.Windows;
using System.Windows.Threading;

namespace TalneNia.App.Views;

/// <summary>
/// Asks about a call ringing in a chat. Answer and Decline each close it and run their action;
/// closing it any other way does neither, so the call goes on ringing elsewhere.
/// </summary>
public partial class IncomingCallWindow : Window
{
    private readonly Action _onAnswer, _onDecline;

    public IncomingCallWindow(string who, string title, bool video, PreviewView? preview, Action onAnswer, Action onDecline)
    {
        InitializeComponent();
        _onAnswer = onAnswer;
        _onDecline = onDecline;
        Who.Text = who;
        What.Text = (video ? "Video call" : "Voice call") + " · " + title;
        if (preview != null)
        {
            Preview.Content = preview;
            Preview.Visibility = Visibility.Visible;
        }
    }

    private void OnAnswer(object sender, RoutedEventArgs e)
    {
        Close();
        _onAnswer();
    }

    private void OnDecline(object sender, RoutedEventArgs e)
    {
        Close();
        _onDecline();
    }

    /// <summary>The caller gave up before anyone answered: say so, then go.</summary>
    public void CallerHungUp()
    {
        What.Text = "Missed call";
        Answer.IsEnabled = Decline.IsEnabled = false;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        timer.Start();
    }
}
