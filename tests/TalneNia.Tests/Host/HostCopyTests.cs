using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>Copies of the host, through Core's WebsiteClient with the host's token, as the host window's DuplicateHostsWindow asks the site.</summary>
[Collection("host")]
public sealed class HostCopyTests(HostFixture f)
{
    [Fact]
    public async Task A_code_makes_a_copy_that_is_promoted_and_removed()
    {
        var main = new WebsiteClient(f.Web.Site, f.Settings.Token);
        var copy = await f.Web.SignInAsync(0, "host");
        async Task<long[]> Copies() => (await main.DuplicateListAsync()).GetProperty("duplicates").EnumerateArray()
            .Select(d => d.GetProperty("device_id").GetInt64()).ToArray();

        var (code, _) = await main.DuplicateCodeAsync("host");
        await copy.DuplicateJoinAsync(code!);
        Assert.Equal(404, (await Assert.ThrowsAsync<WebsiteException>(() => copy.DuplicateJoinAsync(code!))).Status);
        Assert.Equal([copy.DeviceId], await Copies());

        // This PC becomes a copy of the promoted one; it is promoted back for the tests after this one.
        await main.DuplicatePromoteAsync(copy.DeviceId);
        Assert.Equal([f.Settings.DeviceId], await Copies());
        await main.DuplicatePromoteAsync(f.Settings.DeviceId);
        await main.DuplicateRemoveAsync(copy.DeviceId);
        Assert.Empty(await Copies());
    }
}
