/*
 * Runs the drive's jobs end to end through Core's DriveApi against the shared running host,
 * calling as the owner or as members who join. Folder names made with HostFixture.Unique keep
 * tests apart on the shared drive. The tests take folders from creation to the bin and back, and
 * cover resumable uploads with their versions and conflict copies, reads by version number and
 * byte range, and ACL roles per person. They also page the change feed from a remembered sequence
 * while the live event stream reports each change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalneNia.Core;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>The drive's jobs, through Core's DriveApi against the host as CompanyHost runs it.</summary>
[Collection("host")]
public sealed class DriveJobTests(HostFixture f)
{
    /// <summary>
    /// Wraps a string's UTF-8 bytes as an upload body.
    /// </summary>
    static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    [Fact]
    public async Task Folders_are_made_renamed_moved_binned_and_restored()
    {
        var drive = (await f.OwnerAsync()).Drive;
        var a = await drive.CreateFolderAsync(0, HostFixture.Unique("Plans"));
        var b = await drive.CreateFolderAsync(0, HostFixture.Unique("Notes"));
        var renamed = await drive.RenameAsync(a.Id, a.Name + " 2026");
        // b moves under a, so a's listing holds only b. Binning a takes b with it, and restoring a
        // brings back its renamed name with b still inside.
        var moved = await drive.MoveAsync(b.Id, a.Id);
        Assert.Equal(a.Id, moved.ParentId);
        Assert.Equal(b.Id, Assert.Single(await drive.ListAsync(a.Id)).Id);

        await drive.DeleteAsync(a.Id);
        Assert.DoesNotContain(await drive.ListAsync(0), n => n.Id == a.Id);
        Assert.Contains(await drive.BinAsync(), n => n.Id == a.Id && n.Deleted);
        Assert.Equal(renamed.Name, (await drive.RestoreAsync(a.Id)).Name);
        Assert.Equal(b.Id, Assert.Single(await drive.ListAsync(a.Id)).Id);
    }

    [Fact]
    public async Task Uploads_resume_make_versions_and_conflict_copies()
    {
        var owner = await f.OwnerAsync();
        var drive = owner.Drive;
        var folder = await drive.CreateFolderAsync(0, HostFixture.Unique("Upload"));
        var bytes = RandomNumberGenerator.GetBytes(50_000);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // A raw PUT carries only the first 20,000 of 50,000 bytes, together with the full length
        // and hash. The host accepts it with 202 and keeps it partial, so ReceivedAsync reports
        // 20,000 for that hash.
        Assert.Equal(202, await HostFixture.Status(() => owner.Host.PutAsync(
            $"/v1/drive2/upload?parent={folder.Id}&name=data.bin&node=0&base=0", new MemoryStream(bytes[..20_000]), hash, bytes.Length, 0, null)));
        Assert.Equal(20_000, await drive.ReceivedAsync(hash));

        // Uploading the full bytes completes the file as version 1 of a new node of 50,000 bytes,
        // with no conflict.
        var first = await drive.UploadAsync(folder.Id, "data.bin", new MemoryStream(bytes));
        Assert.Equal((1L, false, 50_000L), (first.Node.Version, first.Conflict, first.Node.Size));
        // Passing the node id with baseVersion 1, its current version, makes version 2 of the same
        // node without a conflict.
        var second = await drive.UploadAsync(folder.Id, "data.bin", Text("v2"), first.Node.Id, baseVersion: 1);
        Assert.Equal((first.Node.Id, 2L, false), (second.Node.Id, second.Node.Version, second.Conflict));

        // Another upload based on version 1 is stale once version 2 exists. It does not overwrite;
        // it lands as a new node flagged Conflict, with ConflictWith pointing at the original.
        var stale = await drive.UploadAsync(folder.Id, "data.bin", Text("from an old copy"), first.Node.Id, baseVersion: 1);
        Assert.True(stale.Conflict);
        Assert.Equal(first.Node.Id, stale.ConflictWith!.Id);
        Assert.NotEqual(first.Node.Id, stale.Node.Id);
        // A new file (node 0) under a taken name also becomes a conflict copy, and the second copy
        // gets " (conflict 2)" before the extension.
        var taken = await drive.UploadAsync(folder.Id, "data.bin", Text("a new file, same name"));
        Assert.True(taken.Conflict);
        Assert.Equal(["data (conflict 2).bin", "data (conflict).bin", "data.bin"],
            (await drive.ListAsync(folder.Id)).Select(n => n.Name).Order());
    }

    [Fact]
    public async Task Versions_are_listed_restored_and_downloaded_whole_by_range_or_by_number()
    {
        var drive = (await f.OwnerAsync()).Drive;
        var folder = await drive.CreateFolderAsync(0, HostFixture.Unique("Versions"));
        var v1 = (await drive.UploadAsync(folder.Id, "a.txt", Text("first text"))).Node;
        await drive.UploadAsync(folder.Id, "a.txt", Text("second text"), v1.Id, baseVersion: 1);

        // Only older versions are listed: after two uploads the list holds version 1 alone, while
        // a read with no number gives the current text.
        Assert.Equal(1, Assert.Single(await drive.VersionsAsync(v1.Id)).Version);
        Assert.Equal("second text", Encoding.UTF8.GetString(await drive.ReadAllAsync(v1.Id)));
        Assert.Equal("first text", Encoding.UTF8.GetString(await drive.ReadAllAsync(v1.Id, 1)));
        // Version 0 means the current one. Offsets 7 to 10 of "second text" give "text", four
        // bytes, so the end offset is inclusive.
        await using (var range = await drive.OpenAsync(v1.Id, 0, 7, 10))
        {
            var part = new MemoryStream();
            await range.CopyToAsync(part);
            Assert.Equal("text", Encoding.UTF8.GetString(part.ToArray()));
        }

        // Restoring version 1 keeps the history and adds version 3 with version 1's content.
        var restored = await drive.RestoreVersionAsync(v1.Id, 1);
        Assert.Equal(3, restored.Version);
        Assert.Equal("first text", Encoding.UTF8.GetString(await drive.ReadAllAsync(v1.Id)));
    }

    [Fact]
    public async Task Access_is_granted_to_one_person_by_role()
    {
        var owner = (await f.OwnerAsync()).Drive;
        var bo = await f.JoinAsync(1);
        var cy = await f.JoinAsync(2);
        var folder = await owner.CreateFolderAsync(0, HostFixture.Unique("Board"));
        await owner.UploadAsync(folder.Id, "minutes.txt", Text("minutes"));
        // Before any grant the folder is hidden from bo, so listing it answers 404 rather than
        // 403.
        Assert.Equal(404, await HostFixture.Status(() => bo.Drive.ListAsync(folder.Id)));

        // As viewer, bo sees the folder's one file and sees the folder in the root listing with
        // role "viewer", but creating inside it is refused with 403. cy, never granted, still gets
        // 404 and no root entry.
        await owner.SetAclAsync(folder.Id, bo.Site.UserId, "viewer");
        Assert.Contains(await bo.Drive.AclAsync(folder.Id), e => e == (bo.Site.UserId, "viewer"));
        Assert.Single(await bo.Drive.ListAsync(folder.Id));
        Assert.Contains(await bo.Drive.ListAsync(0), n => n.Id == folder.Id && n.Role == "viewer");
        Assert.Equal(403, await HostFixture.Status(() => bo.Drive.CreateFolderAsync(folder.Id, "mine")));
        Assert.Equal(404, await HostFixture.Status(() => cy.Drive.ListAsync(folder.Id)));
        Assert.DoesNotContain(await cy.Drive.ListAsync(0), n => n.Id == folder.Id);

        // As editor, bo may create inside the folder, but only a manager may grant access. Once bo
        // is manager, the viewer grant lets cy list both the file and bo's folder.
        await owner.SetAclAsync(folder.Id, bo.Site.UserId, "editor");
        await bo.Drive.CreateFolderAsync(folder.Id, "mine");
        Assert.Equal(403, await HostFixture.Status(() => bo.Drive.SetAclAsync(folder.Id, cy.Site.UserId, "viewer")));
        await owner.SetAclAsync(folder.Id, bo.Site.UserId, "manager");
        await bo.Drive.SetAclAsync(folder.Id, cy.Site.UserId, "viewer");
        Assert.Equal(2, (await cy.Drive.ListAsync(folder.Id)).Count);
    }

    [Fact]
    public async Task The_change_feed_pages_and_the_stream_says_when_the_drive_changed()
    {
        var owner = await f.OwnerAsync();
        // RunContinuationsAsynchronously keeps the test's continuations off the listener's
        // callback. The 20-second token bounds every wait and stops the listener at the end.
        var changed = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var listening = owner.Chat.ListenAsync((n, d) =>
        {
            if (n == "connected") connected.TrySetResult();
            if (n == "drive_changed") changed.TrySetResult(d.GetProperty("seq").GetInt64());
        }, stop.Token);
        // Waiting for "connected" first ensures the stream is open before the folder is made, so
        // its drive_changed event cannot be missed.
        await connected.Task.WaitAsync(stop.Token);

        // Asking from a seq near long.MaxValue returns nothing new but reports Current, the
        // drive's present sequence, which becomes the starting point for paging below.
        var start = (await owner.Drive.ChangesAsync(long.MaxValue - 1, 1)).Current;
        var folder = await owner.Drive.CreateFolderAsync(0, HostFixture.Unique("Feed"));
        // The drive_changed event carries the same seq the new folder was given.
        Assert.Equal(folder.Seq, await changed.Task.WaitAsync(stop.Token));
        await owner.Drive.CreateFolderAsync(folder.Id, "one");
        await owner.Drive.CreateFolderAsync(folder.Id, "two");

        var seen = new List<DriveItem>();
        // With page size 1, each page holds one item. The loop fetches again from page.Seq while
        // More is set, and the last page ends with Seq equal to Current.
        var page = await owner.Drive.ChangesAsync(start, 1);
        for (seen.AddRange(page.Items); page.More; seen.AddRange(page.Items))
        {
            Assert.Single(page.Items);
            page = await owner.Drive.ChangesAsync(page.Seq, 1);
        }
        Assert.Equal(page.Current, page.Seq);
        // Filtering on the parent leaves out the Feed folder's own entry and any other change in
        // the same range.
        Assert.Equal(["one", "two"], seen.Where(n => n.ParentId == folder.Id).Select(n => n.Name));
        // Cancelling ends ListenAsync, which is then awaited so that no listener outlives the
        // test.
        stop.Cancel();
        await listening;
    }
}
