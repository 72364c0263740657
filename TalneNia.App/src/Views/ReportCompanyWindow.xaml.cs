/*
 * Sends a report on one company through NetworkApi, with the company id given at construction, the
 * Tag of the chosen reason and the trimmed details.
 */
using System.Windows;
using System.Windows.Controls;
using TalneNia.Core;

namespace TalneNia.App.Views;

/// <summary>Reports a company to the network's keepers. Closes with true once the report is in.</summary>
public partial class ReportCompanyWindow : Window
{
    private readonly NetworkApi _network;
    private readonly long _companyId;

    public ReportCompanyWindow(NetworkApi network, long companyId, string companyName)
    {
        InitializeComponent();
        _network = network;
        _companyId = companyId;
        Title = "Report " + companyName;
        Heading.Text = "What is wrong with " + companyName + "?";
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Send stays off while the call runs and comes back only with a failure, beside its
        // message. With no reason chosen, reading its Tag throws inside the try and ends up there
        // too.
        Send.IsEnabled = false;
        Error.Text = "";
        try
        {
            await _network.ReportCompanyAsync(_companyId, (string)((ComboBoxItem)Reason.SelectedItem).Tag, Details.Text.Trim());
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Error.Text = ex.Message;
            Send.IsEnabled = true;
        }
    }
}
