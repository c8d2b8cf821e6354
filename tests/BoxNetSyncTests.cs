/*
 * Runs a Box.net sync engine against BoxNetServer over a local folder, with a BoxManager signed in
 * to the same account standing in for edits made on the server side. Start seeds Docs/a.txt and
 * top.txt, and each Harness.Sync call is one round: the test changes things on one or both sides,
 * syncs, and then checks the server folder and the engine's file list. Further classes cover a
 * wrong password and recovery from it, categories on a file and a folder, and sharing, each on a
 * fresh server folder and local folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoxSync.Core;
using GarraNor;
using Xunit;

public class BoxNetSyncTests
{
    /// <summary>
    /// Set by Start, which each test calls once before doing anything else.
    /// </summary>
    string server, local;
    BoxNetSyncEngine engine;
    BoxManager web;

    void Start(string password)
    {
        server = Harness.NewFolder("box-server");
        local = Harness.NewFolder("box-local");
        Harness.Write(Path.Combine(server, "Docs", "a.txt"), "hello");
        Harness.Write(Path.Combine(server, "top.txt"), "top");
        BoxNetServer.Start(server, "alice", "secret");
        // The server-side client always signs in with the right password, whatever the engine was
        // given, so a wrong password only affects the engine.
        web = new BoxManager("id", "secret", null, JoukuuUtility.JoukuuUtility.GetNewBNToken("alice", "secret"));
        engine = new BoxNetSyncEngine(local, new StorageProvider(StorageProvider.BoxNet.Name, "alice"), password, null);
    }

    /// <summary>
    /// This helper is named File and so hides System.IO.File inside the class, which is why the
    /// tests spell out System.IO.File.
    /// </summary>
    BoxNetSyncFile File(string path) { return (BoxNetSyncFile)engine.GetSyncFiles().Single(f => f.FilePath == path); }
    /// <summary>
    /// Matches on FolderPath, which for the top-level folders used here is just the folder's name.
    /// </summary>
    BoxNetSyncFolder Folder(string name) { return (BoxNetSyncFolder)engine.GetAllSyncFolders().Single(f => f.FolderPath == name); }
    string[] Files() { return engine.GetSyncFiles().Select(f => f.FilePath).OrderBy(p => p).ToArray(); }

    [Fact]
    public void SyncCarriesChangesBothWays()
    {
        Harness.UseOpener();
        Start("secret");
        Harness.Sync(engine);
        // The message lists each error as its operation and path, so a failing round shows what
        // went wrong.
        Assert.True(engine.ErrorList.Count == 0, string.Join("; ", engine.ErrorList.Select(e => e.Operation + " " + e.Path)));
        Assert.Equal(new[] { "Docs/a.txt", "top.txt" }, Files());

        // Made locally: a folder with a file in it, and a file in the root.
        Harness.Write(Path.Combine(local, "in", "New", "n.txt"), "new");
        // A single call uploads the folder together with the file inside it; with a null parent it
        // goes to the root, giving New/n.txt on the server.
        engine.ClientInsertFolder(Path.Combine(local, "in", "New"), null);
        // Parent id "0" puts up.txt in the server's root, as the check on server/up.txt shows.
        engine.ClientInsertFile(Harness.Write(Path.Combine(local, "in", "up.txt"), "up"), "0");
        // Edited each way: a local copy of top.txt, and a.txt on the server.
        string topCopy = engine.OpenFile(File("top.txt"), false);
        string aCopy = engine.OpenFile(File("Docs/a.txt"), false);
        System.IO.File.WriteAllText(topCopy, "top edited here");
        // Overwrites a.txt on the server by its id, after aCopy was already opened locally.
        web.OverwriteFile("a.txt", long.Parse(File("Docs/a.txt").Id), new MemoryStream(System.Text.Encoding.UTF8.GetBytes("edited on server")));
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, string.Join("; ", engine.ErrorList.Select(e => e.Operation + " " + e.Path)));
        Assert.Equal("new", System.IO.File.ReadAllText(Path.Combine(server, "New", "n.txt")));
        Assert.Equal("up", System.IO.File.ReadAllText(Path.Combine(server, "up.txt")));
        Assert.Equal("top edited here", System.IO.File.ReadAllText(Path.Combine(server, "top.txt")));
        // The sync also refreshes the copy that was already open, not only the server's side.
        Assert.Equal("edited on server", System.IO.File.ReadAllText(aCopy));
        Assert.Equal(new[] { "Docs/a.txt", "New/n.txt", "top.txt", "up.txt" }, Files());

        // Renamed, moved and deleted, each way.
        engine.ClientRenameFileAndFolder(File("up.txt").Id, "up2.txt");
        engine.ClientMoveFileAndFolder(File("New/n.txt").Id, Folder("Docs").Id);
        // top.txt is renamed on both sides: the server's later rename, with a move, wins.
        engine.ClientRenameFileAndFolder(File("top.txt").Id, "mine.txt");
        web.RenameObject(long.Parse(File("mine.txt").Id), ObjectType.File, "top2.txt");
        web.MoveObject(long.Parse(File("mine.txt").Id), ObjectType.File, long.Parse(Folder("New").Id));
        web.MoveObject(long.Parse(File("Docs/a.txt").Id), ObjectType.File, long.Parse(Folder("New").Id));
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, string.Join("; ", engine.ErrorList.Select(e => e.Operation + " " + e.Path)));
        Assert.True(System.IO.File.Exists(Path.Combine(server, "up2.txt")));
        Assert.True(System.IO.File.Exists(Path.Combine(server, "Docs", "n.txt")));
        // The server's rename and move came after the local rename, so the file ends up as
        // New/top2.txt and not mine.txt.
        Assert.Equal(new[] { "Docs/n.txt", "New/a.txt", "New/top2.txt", "up2.txt" }, Files());

        // Two deleted in one round, one of them uploaded here; a.txt, moved by the server, is moved back.
        engine.ClientDeleteFileAndFolder(File("up2.txt"));
        engine.ClientDeleteFileAndFolder(File("New/top2.txt"));
        engine.ClientMoveFileAndFolder(File("New/a.txt").Id, Folder("Docs").Id);
        // n.txt moved into Docs in the last round and keeps its id, which is used here to edit it
        // on the server.
        web.OverwriteFile("n.txt", long.Parse(File("Docs/n.txt").Id), new MemoryStream(System.Text.Encoding.UTF8.GetBytes("n edited on server")));
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, string.Join("; ", engine.ErrorList.Select(e => e.Operation + " " + e.Path)));
        Assert.False(System.IO.File.Exists(Path.Combine(server, "up2.txt")));
        Assert.False(System.IO.File.Exists(Path.Combine(server, "New", "top2.txt")));
        Assert.True(System.IO.File.Exists(Path.Combine(server, "Docs", "a.txt")));
        Assert.Equal(new[] { "Docs/a.txt", "Docs/n.txt" }, Files());
        // "n edited on server" is 18 bytes, so this length shows the server's edit reached the
        // engine's list.
        Assert.Equal(18, File("Docs/n.txt").Length);
    }

    [Fact]
    public void WrongPasswordEndsTheRunWithAConnectError()
    {
        // The engine's password is wrong, so the run stops at connecting: there is one error with
        // Operation.None and no file is listed.
        Start("wrong");
        Harness.Sync(engine);
        SyncError error = Assert.Single(engine.ErrorList);
        Assert.Equal(Operation.None, error.Operation);
        Assert.Empty(engine.GetSyncFiles());

        // UpdateCredential lets the same engine try again, with no new engine needed.
        engine.UpdateCredential("secret");
        Harness.Sync(engine);
        Assert.Empty(engine.ErrorList);
        Assert.Equal(new[] { "Docs/a.txt", "top.txt" }, Files());
        // 8 is "hello" (5 bytes) plus "top" (3 bytes).
        Assert.Equal(8, engine.StorageSize);
        engine.StopSync();
        engine.CloseMetadataConnection();
        // Once sync is stopped and the metadata connection closed, the file list can no longer be
        // read, so GetSyncFiles throws.
        Assert.ThrowsAny<System.Exception>(() => engine.GetSyncFiles());
    }
}

public class BoxNetCategoryTests
{
    [Fact]
    public void CategoriesAreSetQueriedAndRemoved()
    {
        string server = Harness.NewFolder("box-server");
        Harness.Write(Path.Combine(server, "Docs", "a.txt"), "hello");
        Harness.Write(Path.Combine(server, "b.txt"), "b");
        BoxNetServer.Start(server, "alice", "secret");
        BoxNetSyncEngine engine = new BoxNetSyncEngine(Harness.NewFolder("box-local"), new StorageProvider(StorageProvider.BoxNet.Name, "alice"), "secret", null);
        Harness.Sync(engine);
        BoxNetSyncFile b = (BoxNetSyncFile)engine.GetSyncFiles().Single(f => f.FilePath == "b.txt");
        BoxNetSyncFolder docs = (BoxNetSyncFolder)engine.GetAllSyncFolders().Single();
        // Only this category's Id, 3, is passed to the engine.
        CategoryObject work = new CategoryObject(3, "Work");

        engine.SetCategory(b.Id, work.Id, false);
        // The last argument is false for the file b and true for the folder docs.
        engine.SetCategory(docs.Id, work.Id, true);
        List<SyncFile> files; List<SyncFolder> folders;
        // Filtering the root listing by the category returns just the two items that were marked.
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Equal(new[] { "b.txt" }, files.Select(f => f.FilePath));
        Assert.Equal(new[] { "Docs" }, folders.Select(f => f.FolderPath));

        // One call removes the category from both the file and the folder.
        engine.RemoveAllCategoryOf(work.Id);
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Empty(files);
        Assert.Empty(folders);
    }
}

public class BoxNetSharingTests
{
    [Fact]
    public void ASharedItemIsReportedSharedByTheNextListing()
    {
        string server = Harness.NewFolder("box-server");
        Harness.Write(Path.Combine(server, "b.txt"), "b");
        Harness.Write(Path.Combine(server, "c.txt"), "c");
        Harness.Write(Path.Combine(server, "d.txt"), "d");
        BoxNetServer.Start(server, "alice", "secret");
        BoxNetSyncEngine engine = new BoxNetSyncEngine(Harness.NewFolder("box-local"), new StorageProvider(StorageProvider.BoxNet.Name, "alice"), "secret", null);
        Harness.Sync(engine);
        string b = ((BoxNetSyncFile)engine.GetSyncFiles().Single(f => f.FilePath == "b.txt")).Id;
        string c = ((BoxNetSyncFile)engine.GetSyncFiles().Single(f => f.FilePath == "c.txt")).Id;
        // A single reader share for one user, given by e-mail, is used for every call below.
        ShareUser[] users = { new ShareUser("bob@example.org", ShareUser.RoleValue.reader, ShareUser.ScopeType.user) };

        engine.ShareWith(users, b, 0, "Add Comment", ObjectType.File);
        engine.ShareWith(users, c, 1, "look", ObjectType.File);
        // An id the server does not know makes ShareWith throw.
        Assert.ThrowsAny<System.Exception>(() => engine.ShareWith(users, "999", 0, "", ObjectType.File));
        Harness.Sync(engine);
        // After the next sync only b and c are reported as shared; d, which was never shared, is
        // not.
        Assert.Equal(new[] { "b.txt", "c.txt" }, engine.GetSyncFiles().Where(f => f.IsShared).Select(f => f.FilePath).OrderBy(p => p));

        // MarkIsShared changes the flag in the engine's list at once, with no sync in between.
        engine.MarkIsShared(b, false);
        Assert.False(engine.GetSyncFiles().Single(f => f.FilePath == "b.txt").IsShared);
    }
}
