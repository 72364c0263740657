/*
 * Tests DriveIndex directly, without the host. Each test gets its own temporary folder holding the
 * index database and the Drive content folder, a random 32-byte key for the EncryptionManager, and
 * a roster of one owner and two members. Uploads take the same two steps as on the host:
 * ReceiveAsync stores the bytes under their SHA-256 hash, then Complete attaches them to a node.
 * Refusals surface as DriveException status codes. The tests cover access for everyone, group
 * spaces, name clashes, the bin, versions, the change sequence and encryption at rest.
 */
using System.Security.Cryptography;
using System.Text;
using TalneNia.Engine;
using Xunit;
using TalneNia.Host;
using TalneNia.Host.Drive;

namespace TalneNia.Tests.Host;

/// <summary>The drive's rules that /v1/drive2 and the group spaces rest on.</summary>
public sealed class DriveIndexTests : IDisposable
{
    /// <summary>
    /// User ids that match the roster built in the constructor. 0 is left unused because the drive
    /// treats user 0 as everyone.
    /// </summary>
    const long Owner = 1, Ann = 2, Bob = 3;
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it with everything under it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "talnenia-drive-" + Guid.NewGuid().ToString("N"));
    readonly DriveIndex _drive;

    public DriveIndexTests()
    {
        var roster = new Roster();
        roster.Set([new(Owner, "Olga", "owner"), new(Ann, "Ann", "member"), new(Bob, "Bob", "member")]);
        _drive = new DriveIndex(Path.Combine(_dir, "drive.db"), Path.Combine(_dir, "Drive"),
            new EncryptionManager(RandomNumberGenerator.GetBytes(32)), roster);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// Uploads text the way the host does. ReceiveAsync from offset 0 with the full length must
    /// answer "stored", then Complete files the hash under the given parent and name. Node 0 makes
    /// a new file; a non-zero node together with baseVersion adds a version to that file.
    /// </summary>
    UploadResult Upload(long me, long parent, string name, string text, long node = 0, long baseVersion = 0)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var (state, _) = _drive.ReceiveAsync(Hash(bytes), 0, bytes.Length, new MemoryStream(bytes), default).Result;
        Assert.Equal("stored", state);
        return _drive.Complete(me, Hash(bytes), parent, name, node, baseVersion, null);
    }

    /// <summary>
    /// Runs an action that must throw DriveException and returns its status code, so each refusal
    /// is a one-line assert.
    /// </summary>
    static int Status(Action a) => Assert.Throws<DriveException>(a).Status;

    [Fact]
    public void Roles_UserZeroIsEveryone()
    {
        // A viewer ACL for user 0 on a root folder makes the folder appear in Bob's root listing
        // even though Bob was never named.
        var shared = _drive.CreateFolder(Owner, 0, "Shared");
        _drive.SetAcl(Owner, shared.Id, 0, "viewer");
        Assert.Single(_drive.Children(Bob, 0));
    }

    [Fact]
    public void GroupSpace_RolesMirrored_NameFollowsGroup()
    {
        // Roles inside a space are set per user, and Ann as editor can create folders in it. Even
        // the owner cannot rename the space node (403), because its name changes only through
        // RenameSpace. Setting Ann's role to null removes the space from her root listing.
        var space = _drive.CreateSpace("Team");
        _drive.SetSpaceRole(space.Id, Ann, "editor");
        Assert.Equal("editor", _drive.SpaceRoles(space.Id)[Ann]);
        _drive.CreateFolder(Ann, space.Id, "Plans");
        Assert.Equal(403, Status(() => _drive.Rename(Owner, space.Id, "Mine")));

        _drive.RenameSpace(space.Id, "Team B");
        Assert.Equal("Team B", _drive.Children(Ann, 0).Single().Name);
        _drive.SetSpaceRole(space.Id, Ann, null);
        Assert.Empty(_drive.Children(Ann, 0));
    }

    [Fact]
    public void Names_TakenNameRefused()
    {
        _drive.CreateFolder(Owner, 0, "Docs");
        // Names within a folder compare without regard to case: "docs" clashes with "Docs" on
        // create, and "DOCS" clashes on rename, both with 409.
        Assert.Equal(409, Status(() => _drive.CreateFolder(Owner, 0, "docs")));
        var a = Upload(Owner, 0, "a.txt", "one").Node;
        Assert.Equal(409, Status(() => _drive.Rename(Owner, a.Id, "DOCS")));
    }

    [Fact]
    public void Delete_BinsTheSubtree_RestoreBringsItBack()
    {
        var f = _drive.CreateFolder(Owner, 0, "F");
        var g = _drive.CreateFolder(Owner, f.Id, "G");
        var x = Upload(Owner, g.Id, "x.txt", "x").Node;
        var y = Upload(Owner, g.Id, "y.txt", "y").Node;
        // y is binned on its own before its parent folder, so the bin holds two entries, F and
        // y.txt. x goes only as part of F's subtree, which makes it unreachable (404) and not
        // restorable by itself.
        _drive.Delete(Owner, y.Id);
        _drive.Delete(Owner, f.Id);

        Assert.Empty(_drive.Children(Owner, 0));
        Assert.Equal(404, Status(() => _drive.OpenFile(Owner, x.Id, 0)));
        Assert.Equal(["F", "y.txt"], _drive.Bin(Owner).Select(n => n.Name).Order());
        // y cannot be restored while its folder is still in the bin, hence 409.
        Assert.Equal(409, Status(() => _drive.Restore(Owner, y.Id)));

        // A new F now holds the name, so restoring the old F renames it to "F (2)" instead of
        // failing. Its subtree comes back holding x but not the separately binned y, which can
        // then be restored into g.
        _drive.CreateFolder(Owner, 0, "F");
        Assert.Equal("F (2)", _drive.Restore(Owner, f.Id).Name);
        Assert.Equal(["x.txt"], _drive.Children(Owner, g.Id).Select(n => n.Name));
        Assert.Equal(404, Status(() => _drive.Restore(Owner, x.Id)));
        _drive.Restore(Owner, y.Id);
        Assert.Equal(2, _drive.Children(Owner, g.Id).Count);
    }

    [Fact]
    public void Versions_SameContentMakesNone_AnUnknownOneIsNotFound()
    {
        var a = Upload(Owner, 0, "a.txt", "one").Node;
        Assert.Equal(1, Upload(Owner, 0, "", "one", node: a.Id).Node.Version);   // same content, no new version
        // Version 9 was never made, so opening it answers 404.
        Assert.Equal(404, Status(() => _drive.OpenFile(Owner, a.Id, 9)));
    }

    [Fact]
    public void Changes_PageThroughTheSequence_HiddenNodesDenied()
    {
        var a = _drive.CreateFolder(Owner, 0, "A");
        _drive.CreateFolder(Owner, 0, "B");
        var c = _drive.CreateFolder(Owner, 0, "C");
        _drive.SetAcl(Owner, c.Id, Ann, "viewer");

        // With a page size of 2 from sequence 0, Ann's first page holds two changes, both marked
        // Denied because she has no role on them, and the returned seq is still short of the
        // current one. The next page brings C with her viewer role and reaches the current
        // sequence.
        var (seq, reset, page) = _drive.Changes(Ann, 0, 2);
        Assert.False(reset);
        Assert.Equal([true, true], page.Select(i => i.Denied));
        Assert.True(seq < _drive.CurrentSeq());
        (seq, _, page) = _drive.Changes(Ann, seq, 2);
        Assert.Equal((c.Id, false, DriveRole.Viewer), (page.Single().Node.Id, page[0].Denied, page[0].Role));
        Assert.Equal(_drive.CurrentSeq(), seq);

        // A rename moves the node to a new sequence, so reading from the last seq returns only A.
        // A seq beyond the current one cannot be paged from and answers Reset.
        _drive.Rename(Owner, a.Id, "A2");
        Assert.Equal(a.Id, _drive.Changes(Owner, seq, 10).Nodes.Single().Node.Id);
        Assert.True(_drive.Changes(Ann, _drive.CurrentSeq() + 5, 10).Reset);
    }

    [Fact]
    public void Upload_IsKeptEncrypted_AndChecksTheOffsetAndTheHash()
    {
        // Every file left under the Drive folder after an upload carries the header that
        // FileCrypto.ReadInfo reads.
        Upload(Owner, 0, "a.txt", "one");
        Assert.All(Directory.GetFiles(Path.Combine(_dir, "Drive"), "*", SearchOption.AllDirectories),
            f => Assert.NotNull(FileCrypto.ReadInfo(f)));

        var wrong = Hash([1, 2, 3]);
        // Receiving at offset 10 when nothing has arrived yet is not an error: the answer
        // ("offset", 0) tells the sender where to resume.
        Assert.Equal(("offset", 0L), _drive.ReceiveAsync(wrong, 10, 3, new MemoryStream([3, 2, 1]), default).Result);
        // Bytes whose SHA-256 differs from the claimed hash are refused with 422 and the partial
        // is dropped, so PartialLength is back to 0. Because .Result is used, the DriveException
        // arrives wrapped in an AggregateException.
        var e = Assert.Throws<AggregateException>(() => _drive.ReceiveAsync(wrong, 0, 3, new MemoryStream([3, 2, 1]), default).Result);
        Assert.Equal(422, Assert.IsType<DriveException>(e.InnerException).Status);
        Assert.Equal(0, _drive.PartialLength(wrong));
    }
}
