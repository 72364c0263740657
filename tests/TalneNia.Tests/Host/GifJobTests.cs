/*
 * Exercises GIF search, preview, sending and saving through Core's chat client against the shared
 * host. WELVALIO_GIPHY is pointed at the /giphy path of the fixture's website, so the host fetches
 * from there. The expected bytes are GIF files kept beside the test binaries under giphy. Search
 * is on only while a company GIF key is set, and Dispose clears the environment variable after
 * each test.
 */
using System.Security.Cryptography;
using TalneNia.Core;
using TalneNia.Engine;
using TalneNia.Host;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>The GIF jobs through Core's ChatApi, the host asking the GIPHY stand-in that the website stand-in serves.</summary>
[Collection("host")]
public sealed class GifJobTests(HostFixture f) : IDisposable
{
    /// <summary>Host programs started by later tests do not inherit the stand-in's GIPHY.</summary>
    public void Dispose() => Environment.SetEnvironmentVariable("WELVALIO_GIPHY", null);

    /// <summary>
    /// Reads the GIF file that the host is expected to hand back for an id.
    /// </summary>
    static byte[] Held(string id) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "giphy", id + ".gif"));

    /// <summary>A member of a company whose host has a GIF key and WELVALIO_GIPHY set.</summary>
    async Task<HostFixture.Member> KeyedAsync(int n)
    {
        Environment.SetEnvironmentVariable("WELVALIO_GIPHY", f.Web.Site + "/giphy");
        f.Settings.SetGifKey("company-key");
        return await f.JoinAsync(n);
    }

    [Fact]
    public async Task Search_pages_by_offset_and_a_result_previews()
    {
        var bo = await KeyedAsync(1);
        Assert.True(await bo.Chat.GifSearchOnAsync());
        // For "happy", offset 0 returns party and happydog with a next offset of 2. From offset 1
        // only happydog remains, at 32 by 32, and next is still 2, the end of the results. An
        // empty query returns six results.
        var (happy, next) = await bo.Chat.GifSearchAsync("happy", 0);
        Assert.Equal(("party happydog", 2), (string.Join(' ', happy.Select(r => r.id)), next));
        var (rest, after) = await bo.Chat.GifSearchAsync("happy", 1);
        Assert.Equal((("happydog", 32.0, 32.0), 2), (Assert.Single(rest), after));
        Assert.Equal(6, (await bo.Chat.GifSearchAsync("", 0)).results.Count);
        // Passing false fetches a search result by its id, and the bytes match the held file.
        Assert.Equal(Held("happydog"), await bo.Chat.GifBytesAsync(false, "happydog"));
    }

    [Fact]
    public async Task A_result_is_sent_encrypted_into_the_chat_then_saved_and_unsaved()
    {
        var bo = await KeyedAsync(1);
        var cy = await f.JoinAsync(2);
        var convo = ChatStore.DirectId(bo.Site.UserId, cy.Site.UserId);
        // An id no search has returned cannot be sent (404); "coffee" is sent only after the
        // search that offered it.
        Assert.Equal(404, (await Assert.ThrowsAsync<HostException>(() => bo.Chat.GifSendAsync(convo, "never-offered", false))).Status);
        await bo.Chat.GifSearchAsync("coffee", 0);
        var sent = await bo.Chat.GifSendAsync(convo, "coffee", false);

        var bytes = Held("coffee");
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var got = new MemoryStream();
        // The other party opens the sent file by message id and gets the exact GIF bytes, while
        // the stored copy under the chat folder carries an encryption header.
        await (await cy.Chat.OpenFileAsync(sent.GetProperty("id").GetInt64())).CopyToAsync(got);
        Assert.Equal(bytes, got.ToArray());
        var stored = Directory.GetFiles(f.Settings.ChatFolder, sent.GetProperty("file_name").GetString()!, SearchOption.AllDirectories);
        Assert.NotNull(FileCrypto.ReadInfo(Assert.Single(stored)));

        // Sending records the GIF under its lowercase SHA-256 hex. That hash becomes the sender's
        // first recent entry and is the key used to fetch it with true, to save it and to send it
        // again.
        Assert.Equal(hash, (await bo.Chat.GifMineAsync()).recent[0]);
        Assert.Equal(bytes, await bo.Chat.GifBytesAsync(true, hash));
        // cy never sent this GIF, so saving its hash answers 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<HostException>(() => cy.Chat.GifSaveAsync(hash, true))).Status);
        await bo.Chat.GifSaveAsync(hash, true);
        Assert.Contains(hash, (await bo.Chat.GifMineAsync()).saved);
        await bo.Chat.GifSendAsync(convo, hash, true);
        await bo.Chat.GifSaveAsync(hash, false);
        Assert.DoesNotContain(hash, (await bo.Chat.GifMineAsync()).saved);
    }

    [Fact]
    public async Task The_thirty_first_search_in_a_minute_is_refused()
    {
        var fay = await KeyedAsync(5);
        // Thirty searches in a row pass, and the thirty-first within the same minute is refused
        // with 429. Member 5 is used by no other search test here.
        for (var i = 0; i < 30; i++) await fay.Chat.GifSearchAsync("cat", 0);
        Assert.Equal(429, (await Assert.ThrowsAsync<HostException>(() => fay.Chat.GifSearchAsync("cat", 0))).Status);
    }

    [Fact]
    public async Task Without_a_key_search_is_off()
    {
        var bo = await f.JoinAsync(1);
        // Clearing the key turns search off: the flag reads false, and a search returns no results
        // rather than an error.
        f.Settings.SetGifKey("");
        Assert.False(await bo.Chat.GifSearchOnAsync());
        Assert.Equal(0, (await bo.Chat.GifSearchAsync("cat", 0)).results.Count);
    }

    [Fact]
    public void Only_giphy_over_https_and_the_stand_in_are_fetched()
    {
        Environment.SetEnvironmentVariable("WELVALIO_GIPHY", f.Web.Site + "/giphy");
        // Only https URLs on giphy.com hosts and the configured WELVALIO_GIPHY prefix pass. Plain
        // http, a host that only begins with giphy.com, another path on the same site and a ../
        // step out of the prefix are all refused.
        Assert.True(GifRoutes.IsAllowedSource("https://media1.giphy.com/media/x/200w.gif"));
        Assert.True(GifRoutes.IsAllowedSource(f.Web.Site + "/giphy/media/coffee.gif"));
        Assert.False(GifRoutes.IsAllowedSource("http://media1.giphy.com/media/x/200w.gif"));
        Assert.False(GifRoutes.IsAllowedSource("https://giphy.com.example.org/x.gif"));
        Assert.False(GifRoutes.IsAllowedSource(f.Web.Site + "/api/talnenia.php"));
        Assert.False(GifRoutes.IsAllowedSource(f.Web.Site + "/giphy/../api/talnenia.php"));
    }
}
