/*
 * Immutable records that hold chat data (conversations, message delivery states, external peers,
 * groups and group members) as plain values with no behavior of their own.
 */
using TalneNia.Engine;

namespace TalneNia.Engine
{
    /// <summary>
    /// Pinned defaults to false, so callers may leave it out; UserId and Last are nullable and may
    /// be absent.
    /// </summary>
    public record ChatConversation(
        string Id,
        string Type,
        string Title,
        long? UserId,
        ChatMessage? Last,
        int Unread,
        bool Pinned = false);

    public record ChatDelivery(
        long MessageId,
        string Convo,
        long SenderUser,
        string Status);

    public sealed record ExternalPeer(
        long UserId,
        string Name,
        string HostKey,
        long HostDevice);

    public record ChatGroup(
        long Id,
        string Name,
        string Description,
        bool Listed,
        string JoinMode,
        string InviteBy,
        string PostBy,
        long CreatedBy,
        string CreatedAt,
        bool Archived,
        long SpaceId,
        int Members);

    public record GroupMember(
        long UserId,
        string Name,
        string Role,
        string JoinedAt);
}
