/*
 * Keeps, per company, the last known conversation list and the newest messages of each
 * conversation in one JSON file under DataDir. Each save reads the current file, replaces only its
 * own part, and writes the whole record back, so saving conversations keeps stored messages and
 * the reverse. Reads and writes absorb every exception: an unreadable file reads as null and
 * starts fresh, and a failed write is dropped silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalneNia.Core;

namespace TalneNia.App.Services
{
    /// <summary>Per-company offline memory: the last known conversations and recent messages,
    /// one JSON file per company id.</summary>
    public sealed record OfflineConvo(string Id, string Title, bool IsGroup);

    /// <summary>
    /// Mine is fixed at save time by comparing the sender with the user id passed in.
    /// </summary>
    public sealed record OfflineMessage(long Id, long SenderUser, string SenderName, bool Mine,
                                        string Kind, string Body, string? FileName, DateTime SentAt);

    /// <summary>
    /// Messages are keyed by conversation id.
    /// </summary>
    public sealed record OfflineData(string? CompanyName, List<OfflineConvo> Conversations,
                                     Dictionary<string, List<OfflineMessage>> Messages, DateTimeOffset SavedAt);

    public static class OfflineCache
    {
        /// <summary>
        /// Most recent messages kept per conversation.
        /// </summary>
        private const int Keep = 100;

        private static string FilePath(AppSettings settings, long company) =>
            Path.Combine(settings.DataDir, $"offline_{company}.json");

        public static async Task<OfflineData?> ReadAsync(AppSettings settings, long company)
        {
            try
            {
                var path = FilePath(settings, company);
                // A missing file gives null, the same as an unreadable one.
                if (!File.Exists(path)) return null;
                var json = await File.ReadAllTextAsync(path);
                return JsonSerializer.Deserialize<OfflineData>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task WriteAsync(AppSettings settings, long company, OfflineData data)
        {
            try
            {
                await File.WriteAllTextAsync(FilePath(settings, company), JsonSerializer.Serialize(data));
            }
            catch (Exception)
            {
            }
        }

        public static async Task SaveConversationsAsync(AppSettings settings, long company, string companyName,
                                                        List<Conversation> conversations)
        {
            // Company ids of zero or below are never cached.
            if (company <= 0) return;
            var existing = await ReadAsync(settings, company) ?? new OfflineData(companyName,
                new List<OfflineConvo>(), new Dictionary<string, List<OfflineMessage>>(), DateTimeOffset.UtcNow);
            // The with-copy carries the existing Messages dictionary over unchanged.
            var updated = existing with
            {
                CompanyName = companyName,
                Conversations = conversations.Select(c => new OfflineConvo(c.Id, c.Title, c.Type == "group")).ToList(),
                SavedAt = DateTimeOffset.UtcNow,
            };
            await WriteAsync(settings, company, updated);
        }

        public static async Task SaveMessagesAsync(AppSettings settings, long company, long me, string convo,
                                                    List<ChatMessage> messages)
        {
            if (company <= 0) return;
            // A record created here has no company name until SaveConversationsAsync fills it.
            var existing = await ReadAsync(settings, company) ?? new OfflineData(null,
                new List<OfflineConvo>(), new Dictionary<string, List<OfflineMessage>>(), DateTimeOffset.UtcNow);
            // Keeps the tail of the list: with 250 messages, Slice(150, 100) keeps indices 150 to
            // 249.
            var recent = messages.Count <= Keep ? messages : messages.Slice(messages.Count - Keep, Keep);
            // Deleted messages are stored as text reading "Message deleted", so their kind and
            // body are not kept; FileName is copied either way.
            existing.Messages[convo] = recent.Select(m => new OfflineMessage(
                m.Id, m.SenderUser, m.SenderName, m.SenderUser == me,
                m.Deleted ? "text" : m.Kind, m.Deleted ? "Message deleted" : m.Body, m.FileName, m.SentAt)).ToList();
            await WriteAsync(settings, company, existing with { SavedAt = DateTimeOffset.UtcNow });
        }
    }
}
