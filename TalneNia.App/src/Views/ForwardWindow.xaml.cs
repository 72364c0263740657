/*
 * Lets the user tick one or more chats and forward a single message to all of them in one call.
 * Each conversation becomes a ForwardTarget row whose Selected flag is the only record of the
 * choice. Search swaps the visible subset, but counting, sending and clearing work over the full
 * list, so ticks survive filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views
{
    /// <summary>One row in the forward list. A message can go to any number of chats at once.</summary>
    public sealed class ForwardTarget : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Conversation id.</summary>
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string Initials => ChatsView.InitialsOf(Title);
        public System.Windows.Media.Brush Avatar => ChatsView.ColorFor(Title);
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                // The event is raised only on a real change, so the bound checkbox updates when
                // code clears it after a partial send.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Picks the chats a message is forwarded to.</summary>
    public partial class ForwardWindow : Window
    {
        private readonly Session _s;
        private readonly long _messageId;
        private readonly List<ForwardTarget> _all;

        public ForwardWindow(Session session, long messageId, string preview,
                             System.Collections.Generic.IEnumerable<Conversation> chats)
        {
            _s = session;
            _messageId = messageId;
            _all = chats.Select(c => new ForwardTarget { Id = c.Id, Title = c.Title }).ToList();
            InitializeComponent();
            Preview.Text = preview;
            List.ItemsSource = _all;
            Search.Focus();
        }

        private void OnSearch(object sender, TextChangedEventArgs e)
        {
            string q = Search.Text.Trim();
            // Ticked rows stay listed even when they don't match, so a filter never hides a
            // choice.
            List.ItemsSource = _all
                .Where(t => q.Length == 0 || t.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || t.Selected)
                .ToList();
        }

        private void OnTick(object sender, RoutedEventArgs e)
        {
            // The count covers the whole list, not the filtered one: one tick keeps the plain
            // label, and three ticks give "Forward to 3 chats".
            int ticked = _all.Count(t => t.Selected);
            Send.IsEnabled = ticked > 0;
            Send.Content = ticked <= 1 ? "Forward" : $"Forward to {ticked} chats";
        }

        private async void OnForward(object sender, RoutedEventArgs e)
        {
            var ids = _all.Where(t => t.Selected).Select(t => t.Id).ToList();
            if (ids.Count == 0) return;
            Send.IsEnabled = false;
            Error.Text = "";
            try
            {
                var results = await _s.Chat.ForwardAsync(_messageId, ids);
                // Each result carries a chat id, a success flag and an error text. Failures are
                // listed by title, or by raw id when no row matches.
                var failed = results.Where(r => !r.ok).ToList();
                if (failed.Count == 0) { DialogResult = true; return; }
                // Some chats took it, some not. Say which, and let the rest go.
                Error.Text = string.Join("\n", failed.Select(f =>
                    (_all.FirstOrDefault(t => t.Id == f.convo)?.Title ?? f.convo) + ": " + f.error));
                // Chats that accepted the message are unticked, so pressing again retries only the
                // failures. OnTick then recounts and re-enables Send if any chats are still
                // ticked.
                foreach (var t in _all.Where(t => results.Any(r => r.ok && r.convo == t.Id))) t.Selected = false;
                OnTick(sender, e);
            }
            catch (Exception ex)
            {
                // A thrown call leaves every tick as it was and re-enables Send for a retry.
                Error.Text = ex.Message;
                Send.IsEnabled = true;
            }
        }
    }
}
