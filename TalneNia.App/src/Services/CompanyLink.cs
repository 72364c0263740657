using TalneNia.Core;
using TalneNia.Sync;

namespace TalneNia.App.Services
{
    /// <summary>Everything for one company: its host, and the link to it.</summary>
    public sealed class CompanyLink : IDisposable
    {
        public required CompanyInfo Company { get; init; }

        /// <summary>Null when the host is not reachable right now.</summary>
        public HostConnection? Host { get; set; }
        public ChatApi? Chat { get; set; }
        public DriveApi? Drive { get; set; }
        public GroupApi? Groups { get; set; }

        public SyncEngine? Engine { get; set; }

        public Me? Me { get; set; }

        /// <summary>How this PC reaches the host.</summary>
        public string? HostAddress { get; set; }
        public int HostPort { get; set; }
        public string? HostPublicKey { get; set; }

        /// <summary>Why the last attempt to reach the host did not work, if it did not.</summary>
        public string? Error { get; set; }

        /// <summary>True when this PC is connected to the host right now.</summary>
        public bool Connected => Host != null;

        public TalneNia.Core.Tunnel.RemoteLink? Remote { get; set; }

        public DateTimeOffset? DndUntil { get; set; }

        /// <summary>
        /// The set starts empty, so membership can be tested without a null check.
        /// </summary>
        public HashSet<string> MutedConvos { get; set; } = new HashSet<string>();

        /// <summary>
        /// Engine is disposed first, then the host, then the remote link, and null members are
        /// skipped. Properties are not cleared, and Chat, Drive and Groups are not disposed here.
        /// </summary>
        public void Dispose() { Engine?.Dispose(); Host?.Dispose(); Remote?.Dispose(); }
    }
}
