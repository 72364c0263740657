/*
 * Holds one group's display fields for binding in lists, plus helpers that turn a GroupInfo into
 * its summary line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using TalneNia.App.Services;
using TalneNia.Core;

namespace TalneNia.App.Views
{
    /// <summary>A group as shown in the group lists.</summary>
    public sealed class GroupVM
    {
        public long Id { get; init; }
        public string Convo { get; init; } = "";
        public string Name { get; init; } = "";
        public string Tag { get; init; } = "";
        public string Sub { get; init; } = "";
        public bool CanAct { get; init; }
        /// <summary>Whether the manage action is shown.</summary>
        public bool CanManage { get; init; }
        /// <summary>The main button's label.</summary>
        public string ActionText { get; init; } = "";
        public string Initials => ChatsView.InitialsOf(Name);
        public Brush Avatar => ChatsView.ColorFor(Name);
        public Visibility ManageVisibility => CanManage ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Any JoinMode other than "open" or "request" reads as invite only.
        /// </summary>
        public static string ModeText(GroupInfo g) => g.JoinMode switch
        {
            "open" => "anyone can join",
            "request" => "asks first",
            _ => "invite only",
        };

        /// <summary>
        /// For example, 3 members with mode "request" and description "Book club" give "3 people ·
        /// asks first · Book club". One member with an empty description gives "1 person · …" with
        /// no trailing separator.
        /// </summary>
        public static string SubOf(GroupInfo g) =>
            $"{g.Members} {(g.Members == 1 ? "person" : "people")} · {ModeText(g)}"
            + (g.Description.Length > 0 ? " · " + g.Description : "");
    }
}
