using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TalneNia.Engine;

/// <summary>
/// Identifies a chat user by id with the display name to show. As a positional record it compares
/// by value, so the same UserId under a different Name is unequal.
/// </summary>
public record ChatPerson(long UserId, string Name);

// One chat message, with optional file details, reply, reactions, edit, pin, star and mention data.
public record ChatMessage(
    long Id, string Convo, long SenderUser, string SenderName,
    string Kind, string Body, string FileName, long? FileSize,
    string SentAt, string ClientId, string Status,
    long? ReplyTo = null, string? ReplyName = null, string? ReplyText = null,
    bool Deleted = false, List<ChatReaction>? Reactions = null, bool Forwarded = false,
    string? EditedAt = null, string? PinnedAt = null, long? PinnedBy = null, bool Starred = false,
    List<long>? Mentions = null);

// One reaction on a message: which user, and which emoji.
public record ChatReaction(long UserId, string Emoji);

// One recipient's delivery / seen state on a message.
public record ChatReceipt(long UserId, string Name, string? DeliveredAt, string? SeenAt);
