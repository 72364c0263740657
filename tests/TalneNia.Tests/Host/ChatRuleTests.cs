/*
 * Checks the host's chat rules end to end through Core's chat client. Each test joins members from
 * the shared host fixture and uses the direct conversation between two of them to send, edit,
 * delete, react, pin, star, mark as seen, mute, set do-not-disturb and search. Refusals are read
 * as HTTP status codes through HostFixture.Status, so each rule is tied to a 400 or a 404. A third
 * member who is not in the conversation shows what an outsider is refused.
 */
using TalneNia.Core;
using TalneNia.Engine;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>The rules the chat jobs rest on, through Core against the running host.</summary>
[Collection("host")]
public sealed class ChatRuleTests(HostFixture f)
{
    /// <summary>
    /// Joins members 1 and 2 and builds their direct conversation id from both user ids with
    /// ChatStore.DirectId, so every test sends into the same one-to-one chat without a separate
    /// create call.
    /// </summary>
    async Task<(HostFixture.Member bo, HostFixture.Member cy, string convo)> PairAsync()
    {
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        return (bo, cy, ChatStore.DirectId(bo.Site.UserId, cy.Site.UserId));
    }

    [Fact]
    public async Task Only_the_sender_edits_or_deletes_a_message()
    {
        var (bo, cy, convo) = await PairAsync();
        var m = await bo.Chat.SendAsync(convo, "draft");
        // Both an edit by someone other than the sender and a body of only spaces are refused with
        // 400; the sender's own edit then shows up for the other party with EditedAt set.
        Assert.Equal(400, await HostFixture.Status(() => cy.Chat.EditAsync(m.Id, "mine now")));
        Assert.Equal(400, await HostFixture.Status(() => bo.Chat.EditAsync(m.Id, "   ")));
        await bo.Chat.EditAsync(m.Id, "final");
        var edited = (await cy.Chat.MessagesAsync(convo)).Single(x => x.Id == m.Id);
        Assert.Equal("final", edited.Body);
        Assert.NotNull(edited.EditedAt);

        // Deleting someone else's message answers 404, not 400. After the sender deletes it, the
        // message is still listed but flagged Deleted, and any further edit is refused.
        Assert.Equal(404, await HostFixture.Status(() => cy.Chat.DeleteAsync(m.Id)));
        await bo.Chat.DeleteAsync(m.Id);
        Assert.True((await cy.Chat.MessagesAsync(convo)).Single(x => x.Id == m.Id).Deleted);
        Assert.Equal(400, await HostFixture.Status(() => bo.Chat.EditAsync(m.Id, "back")));
    }

    [Fact]
    public async Task Reactions_pins_and_stars_need_a_message_the_person_can_see()
    {
        var (bo, cy, convo) = await PairAsync();
        var dee = await f.JoinAsync(3);
        var m = await bo.Chat.SendAsync(convo, "lunch at noon");
        await cy.Chat.ReactAsync(m.Id, "👍");
        // dee is not in the conversation, so reacting to its message answers 404, as if the
        // message did not exist for them.
        Assert.Equal(404, await HostFixture.Status(() => dee.Chat.ReactAsync(m.Id, "👎")));

        // Pins belong to the conversation: cy pins the message and bo's pinned list shows it as
        // the single entry. The outsider's pin is refused with 400.
        await cy.Chat.PinMessageAsync(m.Id, true);
        Assert.Equal(m.Id, Assert.Single(await bo.Chat.PinnedAsync(convo)).Id);
        Assert.Equal(400, await HostFixture.Status(() => dee.Chat.PinMessageAsync(m.Id, true)));

        // Stars are private to each person: the message appears starred in cy's list but not in
        // bo's, and the outsider gets 404.
        await cy.Chat.StarAsync(m.Id, true);
        Assert.Contains(await cy.Chat.StarredAsync(), x => x.Id == m.Id && x.Starred);
        Assert.DoesNotContain(await bo.Chat.StarredAsync(), x => x.Id == m.Id);
        Assert.Equal(404, await HostFixture.Status(() => dee.Chat.StarAsync(m.Id, true)));
    }

    [Fact]
    public async Task Seen_clears_the_unread_count_up_to_the_marker()
    {
        var (bo, cy, convo) = await PairAsync();
        var first = await bo.Chat.SendAsync(convo, "one");
        var second = await bo.Chat.SendAsync(convo, "two");
        // Reads cy's unread count for this conversation from the conversation list each time it is
        // awaited.
        async Task<int> Unread() => (await cy.Chat.ConversationsAsync()).Single(c => c.Id == convo).Unread;
        // The count is checked as at least 2 because the same pair is joined through the shared
        // fixture, so this conversation can already hold earlier messages.
        Assert.True(await Unread() >= 2);
        await cy.Chat.SeenAsync(convo, first.Id);
        // Marking the first new message as seen leaves exactly 1 unread, so the marker clears
        // everything up to and including its message, older messages too.
        Assert.Equal(1, await Unread());
        await cy.Chat.SeenAsync(convo, second.Id);
        Assert.Equal(0, await Unread());
    }

    [Fact]
    public async Task Mute_and_do_not_disturb_are_kept_per_person()
    {
        var (bo, cy, convo) = await PairAsync();
        var dee = await f.JoinAsync(3);
        // Muting is per person: it shows in cy's muted list but not in bo's, passing false lifts
        // it, and a non-member gets 404.
        await cy.Chat.MuteAsync(convo);
        Assert.Contains(convo, (await cy.Chat.NotifyStateAsync()).muted);
        Assert.DoesNotContain(convo, (await bo.Chat.NotifyStateAsync()).muted);
        await cy.Chat.MuteAsync(convo, false);
        Assert.DoesNotContain(convo, (await cy.Chat.NotifyStateAsync()).muted);
        Assert.Equal(404, await HostFixture.Status(() => dee.Chat.MuteAsync(convo)));

        // The end time is compared in whole seconds, so the check does not depend on sub-second
        // precision surviving the round trip. Passing null clears it, returns null and empties the
        // dnd state.
        var until = DateTimeOffset.UtcNow.AddHours(2);
        Assert.Equal(until.ToUnixTimeSeconds(), (await cy.Chat.SetDndAsync(until))!.Value.ToUnixTimeSeconds());
        Assert.NotNull((await cy.Chat.NotifyStateAsync()).dnd);
        Assert.Null(await cy.Chat.SetDndAsync(null));
        Assert.Null((await cy.Chat.NotifyStateAsync()).dnd);
    }

    [Fact]
    public async Task Search_finds_words_only_in_the_persons_own_chats()
    {
        var (bo, cy, convo) = await PairAsync();
        var dee = await f.JoinAsync(3);
        // A six-character hex suffix from a new Guid makes the word unique, so a single hit can
        // only be this message.
        var word = "pineapple" + Guid.NewGuid().ToString("N")[..6];
        var m = await bo.Chat.SendAsync(convo, $"Bring the {word} please");
        Assert.Equal(m.Id, Assert.Single(await cy.Chat.SearchAsync(word)).Id);
        Assert.Equal(m.Id, Assert.Single(await cy.Chat.SearchAsync(word, convo)).Id);
        // Search with no conversation given covers only the searcher's own chats, so dee finds
        // nothing. Naming a conversation dee is not in answers 404 instead.
        Assert.Empty(await dee.Chat.SearchAsync(word));
        Assert.Equal(404, await HostFixture.Status(() => dee.Chat.SearchAsync(word, convo)));
    }
}
