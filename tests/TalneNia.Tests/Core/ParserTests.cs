/*
 * Feeds hand-written JSON through the From factories of ChatMessage, DriveItem and GroupInfo. The
 * tests check which null or wrong-kind fields fall back to a default, which read as null, and
 * which throw. The shared JSON constants are never changed in place; variants are made by string
 * replacement.
 */
using System.Text.Json;
using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Core;

/// <summary>The rules of Core's parsers that the chat, drive and group screens rest on.</summary>
public class ParserTests
{
    /// <summary>
    /// Clone copies the root out of the JsonDocument, so the element stays readable after the
    /// document is gone.
    /// </summary>
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Several fields carry the wrong JSON kind on purpose. The assertions below show each one
    /// reading as null or false rather than being converted.
    /// </summary>
    const string Message = """
        {"id":7,"convo":"d1_2","sender_user":1,"sender_name":null,"kind":null,"body":5,
         "sent_at":"2026-01-02T03:04:05Z","client_id":"c","deleted":"true","forwarded":true,
         "starred":1,"mentions":[2,3],"reply_to":4,"file_size":"12"}
        """;

    [Fact]
    public void ChatMessage_falls_back_only_where_its_rules_say()
    {
        var m = ChatMessage.From(J(Message));
        Assert.Equal("", m.SenderName);
        Assert.Equal("text", m.Kind);
        Assert.Null(m.Body);
        Assert.Null(m.FileSize);
        Assert.False(m.Deleted);
        Assert.True(m.Forwarded);
        Assert.False(m.Starred);
        Assert.Equal(4, m.ReplyTo);
        Assert.True(m.MentionsMe(3));
        Assert.False(m.MentionsMe(1));
        // sent_at is read as UTC and turned into local time, so the expected value goes through
        // the same ToLocalTime and must come back with Local kind.
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), m.SentAt);
        Assert.Equal(DateTimeKind.Local, m.SentAt.Kind);
    }

    [Fact]
    public void ChatMessage_throws_on_a_missing_required_key_or_a_bad_mention()
    {
        Assert.Throws<KeyNotFoundException>(() => ChatMessage.From(J("""{"id":1,"convo":"x"}""")));
        // Unlike the scalar fields, a string inside mentions throws, while a null mentions array
        // just means nobody is mentioned.
        Assert.Throws<InvalidOperationException>(() => ChatMessage.From(J(Message.Replace("[2,3]", "[\"2\"]"))));
        Assert.False(ChatMessage.From(J(Message.Replace("[2,3]", "null"))).MentionsMe(2));
    }

    [Fact]
    public void DriveItem_needs_only_an_id()
    {
        var d = DriveItem.From(J("""{"id":9,"name":null,"is_dir":"true","size":"5","role":"editor","deleted":true}"""));
        Assert.Equal((9L, "", false, 0L, "editor", true), (d.Id, d.Name, d.IsDir, d.Size, d.Role, d.Deleted));
        Assert.Null(d.Sha256);
        Assert.Throws<KeyNotFoundException>(() => DriveItem.From(J("""{"name":"a"}""")));
        // A fractional size throws, whereas the string size above quietly reads as zero.
        Assert.Throws<FormatException>(() => DriveItem.From(J("""{"id":1,"size":1.5}""")));
    }

    const string Group = """
        {"id":3,"convo":"g3","name":"Ops","description":null,"listed":true,"join_mode":null,
         "invite_by":null,"post_by":null,"archived":false,"members":2,"space_id":11,"my_role":5,"state":null}
        """;

    [Fact]
    public void GroupInfo_fills_nulls_with_the_defaults_and_needs_every_key()
    {
        var g = GroupInfo.From(J(Group));
        Assert.Equal(("", "request", "admins", "everyone", "none"), (g.Description, g.JoinMode, g.InviteBy, g.PostBy, g.State));
        // my_role is the number 5 in the fixture and reads as null; only a string role survives,
        // as the next line shows.
        Assert.Null(g.MyRole);
        Assert.Equal("admin", GroupInfo.From(J(Group.Replace("\"my_role\":5", "\"my_role\":\"admin\""))).MyRole);
        Assert.Throws<KeyNotFoundException>(() => GroupInfo.From(J(Group.Replace("\"space_id\":11,", ""))));
    }
}
