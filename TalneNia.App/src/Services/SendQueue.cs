using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace TalneNia.App.Services
{
    /// <summary>
    /// A message you have written but that has not reached the host yet. Such messages are kept
    /// per company on this PC, in their own file, and sent once there is a way to send them.
    /// </summary>
    public sealed record QueuedMessage(string Convo, string ClientId, string Body, long? ReplyTo, DateTimeOffset QueuedAt);

    public static class SendQueue
    {
        /// <summary>
        /// One lock covers every company's file, so each read-modify-write sees the previous write.
        /// </summary>
        private static readonly SemaphoreSlim Lock = new(1, 1);
        /// <summary>
        /// This is a single flag for all companies. While any flush runs, FlushAsync returns at
        /// once for every company.
        /// </summary>
        private static bool _flushing;

        private static string FilePath(AppSettings settings, long company)
            => Path.Combine(settings.DataDir, $"sendqueue_{company}.json");

        /// <summary>
        /// A missing or malformed file, or a JSON null, reads as an empty queue. A file that cannot
        /// be read throws, so AddAsync does not write over messages it could not see.
        /// </summary>
        private static async Task<List<QueuedMessage>> ReadAsync(AppSettings settings, long company)
        {
            try
            {
                string path = FilePath(settings, company);
                if (!File.Exists(path)) return new List<QueuedMessage>();
                return JsonSerializer.Deserialize<List<QueuedMessage>>(await File.ReadAllTextAsync(path)) ?? new List<QueuedMessage>();
            }
            catch (JsonException) { return new List<QueuedMessage>(); }
        }

        private static async Task WriteAsync(AppSettings settings, long company, List<QueuedMessage> items)
        {
            // Write errors reach the caller, so a change that was not kept is not taken as kept.
            await File.WriteAllTextAsync(FilePath(settings, company), JsonSerializer.Serialize(items));
        }

        /// <summary>Remember a message until it can be sent.</summary>
        public static async Task AddAsync(AppSettings settings, long company, string convo, string clientId, string body, long? replyTo)
        {
            // Zero and negative ids are not treated as a company, so nothing is queued for them.
            if (company <= 0) return;
            await Lock.WaitAsync();
            try
            {
                var all = await ReadAsync(settings, company);
                all.Add(new QueuedMessage(convo, clientId, body, replyTo, DateTimeOffset.UtcNow));
                await WriteAsync(settings, company, all);
            }
            finally { Lock.Release(); }
        }

        public static async Task<List<QueuedMessage>> ForConvoAsync(AppSettings settings, long company, string convo)
        {
            if (company <= 0) return new List<QueuedMessage>();
            // This reads without the lock, so it may miss an add that is in progress. A file that
            // cannot be read shows nothing queued.
            try { return (await ReadAsync(settings, company)).Where(m => m.Convo == convo).ToList(); }
            catch { return new List<QueuedMessage>(); }
        }

        /// <summary>
        /// Send everything that is waiting for one company, in order.
        /// Anything that still cannot be sent stays in the file, so the next attempt has it.
        /// </summary>
        public static async Task FlushAsync(AppSettings settings, TalneNia.Core.ChatApi chat, long company)
        {
            if (_flushing || chat is null || company <= 0) return;
            _flushing = true;
            try
            {
                await Lock.WaitAsync();
                List<QueuedMessage> items;
                // The lock is held only for the read, never during a send, so AddAsync does not
                // wait on the network.
                try { items = await ReadAsync(settings, company); }
                finally { Lock.Release(); }

                while (items.Count > 0)
                {
                    var m = items[0];
                    try
                    {
                        // The message is sent first and removed after. A failed send leaves it at
                        // the head, so order holds.
                        await chat.SendAsync(m.Convo, m.Body, m.ClientId, m.ReplyTo);
                        await Lock.WaitAsync();
                        try
                        {
                            // Re-reading keeps messages added during the send, and this loop sends
                            // them too. Remove uses record value equality and drops the first
                            // equal entry.
                            items = await ReadAsync(settings, company);
                            items.Remove(m);
                            await WriteAsync(settings, company, items);
                        }
                        finally { Lock.Release(); }
                    }
                    catch
                    {
                        // Leave what is left for the next chance, and stop.
                        return;
                    }
                }
            }
            finally { _flushing = false; }
        }
    }
}
