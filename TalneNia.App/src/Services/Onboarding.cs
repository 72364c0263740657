/*
 * Runs the first-sign-in welcome wizard and decides when it is due. Needed combines the signed-in
 * flag, the done flag and two environment variables. Run keeps working copies of the theme, drive
 * folder and drive-letter choice in locals. The wizard's controls and lambdas change those locals
 * while the modal window is open. After it closes, the locals are written back to the settings and
 * saved.
 */
using System.IO;
using System.Windows.Controls;
using TalneNia.App.Views;

namespace TalneNia.App.Services
{
    /// <summary>
    /// The guided welcome shown the first time someone signs in on this PC. It explains what
    /// the app does, lets them pick the look, where their drive lives and whether to show it as
    /// a drive letter, then gets out of the way.
    /// </summary>
    public static class Onboarding
    {
        /// <summary>Whether the welcome should run now.</summary>
        public static bool Needed(AppSettings s)
        {
            // Any value of the variable counts, even an empty one; only its presence is checked.
            bool forced = System.Environment.GetEnvironmentVariable("WELVALIO_FORCE_ONBOARDING") != null;
            // Having WELVALIO_APP_DATA set suppresses the welcome unless it is forced.
            bool demo = System.Environment.GetEnvironmentVariable("WELVALIO_APP_DATA") != null;
            // Being signed in is required in every case. For example, signed in with
            // OnboardingDone already true and the force variable set gives true. Not signed in
            // gives false even when forced.
            return s.SignedIn && (forced || (!s.OnboardingDone && !demo));
        }

        public static void Run(AppSettings settings)
        {
            // These locals are captured by the handlers below and copied into settings after the
            // dialog, whether or not it was finished.
            string theme = settings.Theme;
            // With no folder chosen yet, the box starts with the default folder.
            string folder = settings.SyncFolder ?? settings.DefaultFolder;
            bool letter = settings.ShowDriveLetter;

            // Look. The choice is applied as they move, so they see the app change on the same
            // screen they picked it on, rather than only when they finish.
            StackPanel lookBody = new() { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            // The tag is what gets stored and passed to ApplyTheme; the label is only shown. If
            // the saved theme matches none of the three tags, no chip starts checked.
            foreach (var (tag, label) in new[] { ("system", "Automatic"), ("light", "Light"), ("dark", "Dark") })
            {
                RadioButton r = new()
                {
                    Content = label,
                    GroupName = "theme",
                    Tag = tag,
                    IsChecked = theme == tag,
                    Margin = new System.Windows.Thickness(0, 0, 10, 0),
                    Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("MaterialDesignChoiceChipPrimaryOutlineRadioButton"),
                };
                // The handler is attached after the initializer sets IsChecked, so pre-selecting
                // the current theme does not call ApplyTheme on creation.
                r.Checked += (_, _) => { theme = tag; App.ApplyTheme(tag); };
                lookBody.Children.Add(r);
            }
            StackPanel look = new();
            look.Children.Add(WizardWindow.Paragraph("Pick how TalneNia looks. You can change it later in Settings.", 0.8));
            look.Children.Add(lookBody);
            look.Children.Add(new TextBlock { Text = "Automatic follows Windows.", Opacity = 0.6, FontSize = 12.5, Margin = new System.Windows.Thickness(0, 12, 0, 0) });

            // Where the drive lives, and whether it also appears as a drive letter.
            StackPanel drive = new();
            drive.Children.Add(WizardWindow.Paragraph(
                "Your company's files appear as a folder on this PC, with one folder per company. "
                + "Files open from the company's host when you use them, so they do not fill your disk.", 0.8));
            // The box is editable, so a typed path is accepted as well as one picked with Browse.
            TextBox box = new() { Text = folder, Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("MaterialDesignOutlinedTextBox"), IsReadOnly = false };
            MaterialDesignThemes.Wpf.HintAssist.SetHint(box, "Folder for your drive");
            Button browse = new() { Content = "Browse…", Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("MaterialDesignOutlinedButton"), Margin = new System.Windows.Thickness(10, 0, 0, 0), Height = 40 };
            browse.Click += (_, _) =>
            {
                // The dialog opens at whatever the box holds now. Only an OK result replaces the
                // box text; cancelling leaves it unchanged.
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Choose where the TalneNia drive folder lives",
                    UseDescriptionForTitle = true,
                    SelectedPath = box.Text,
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) box.Text = dlg.SelectedPath;
            };
            DockPanel row = new();
            // Browse is docked right and added first, so the text box, added last, fills the rest
            // of the row.
            DockPanel.SetDock(browse, System.Windows.Controls.Dock.Right);
            row.Children.Add(browse);
            row.Children.Add(box);
            CheckBox letterBox = new()
            {
                Content = "Also show the drive as a letter in This PC (for example Q:)",
                IsChecked = letter,
                Margin = new System.Windows.Thickness(0, 16, 0, 0),
            };
            drive.Children.Add(row);
            drive.Children.Add(letterBox);
            drive.Children.Add(new TextBlock { Text = "The default is fine for most people.", Opacity = 0.6, FontSize = 12.5, Margin = new System.Windows.Thickness(0, 12, 0, 0) });

            StackPanel welcome = new();
            welcome.Children.Add(WizardWindow.Tip("MessageText", "Chats that feel familiar", "Send messages, photos and files. Hold the microphone button to talk instead of typing."));
            welcome.Children.Add(WizardWindow.Tip("Phone", "Voice and video calls", "Press the phone in a chat. The other person's screen rings, whether they use the app on a PC or on a phone."));
            welcome.Children.Add(WizardWindow.Tip("FolderSync", "A shared drive in File Explorer", "Open the TalneNia folder like any other folder. What you save there is shared with the people you choose."));

            StackPanel ready = new();
            ready.Children.Add(WizardWindow.Tip("Magnify", "Search from the top", "The box at the top of the window finds chats and people."));
            ready.Children.Add(WizardWindow.Tip("Domain", "Several companies, one app", "Use the company button at the top to switch, or to join another company."));
            ready.Children.Add(WizardWindow.Tip("BellRing", "Pop-ups when you are busy", "New messages and calls show up from the tray icon even while the window is minimised."));
            ready.Children.Add(WizardWindow.Tip("Lock", "Private to your company", "Messages and files live on your company's own host PC, not on a public server."));

            // The steps are added in display order: Welcome, Look, Your drive, Ready. Only the
            // drive step validates before moving on.
            List<WizardStep> steps = new();
            steps.Add(new WizardStep
            {
                Title = "Welcome",
                Subtitle = "Chat, call and share files with your company, in one place.",
                Icon = "HandWave",
                Body = welcome,
            });
            steps.Add(new WizardStep { Title = "Look", Subtitle = "Light, dark or automatic.", Icon = "Palette", Body = look });
            steps.Add(new WizardStep
            {
                Title = "Your drive",
                Subtitle = "Where the drive folder lives on this PC.",
                Icon = "FolderOutline",
                Body = drive,
                Validate = () =>
                {
                    // Folder and letter are copied from the controls only here, after the path
                    // resolves and the directory exists or is created. Edits on a pass where
                    // validation fails are not kept. A null result means no error. Any exception,
                    // such as an invalid path or a denied create, turns into a message string
                    // instead.
                    try
                    {
                        // Trimming first means leading or trailing spaces do not become part of
                        // the folder name. GetFullPath turns a relative entry into an absolute
                        // path against the current directory.
                        string full = System.IO.Path.GetFullPath(box.Text.Trim());
                        System.IO.Directory.CreateDirectory(full);
                        folder = full;
                        letter = letterBox.IsChecked == true;
                        return System.Threading.Tasks.Task.FromResult<string?>(null);
                    }
                    catch (System.Exception ex)
                    {
                        return System.Threading.Tasks.Task.FromResult<string?>("That folder cannot be used: " + ex.Message);
                    }
                },
            });
            steps.Add(new WizardStep
            {
                Title = "Ready",
                Subtitle = "A few things worth knowing.",
                Icon = "RocketLaunch",
                NextText = "Start using TalneNia",
                Body = ready,
            });

            // ShowDialog blocks until the window closes, so the lines after it read the final
            // values of the locals.
            WizardWindow wiz = new("TalneNia", steps, "pack://application:,,,/Assets/logo.png");
            wiz.ShowDialog();

            // A theme picked before closing early is kept too, because it was already applied
            // live.
            settings.Theme = theme;
            settings.SyncFolder = folder;
            settings.ShowDriveLetter = letter;
            // Closing the window without finishing leaves it to run again next time, rather
            // than marking it done.
            if (wiz.Finished) settings.OnboardingDone = true;
            // Settings are saved on both paths, finished or not.
            settings.Save();
        }
    }
}
