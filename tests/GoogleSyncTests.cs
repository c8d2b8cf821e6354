/*
 * Tests two-way sync through GoogleSyncEngine. Start seeds the server folder and starts
 * GoogleDocsServer. It also builds a DocumentsRequest signed in with the right credentials, which
 * the tests use to rename and delete on the server as another client would. Paths here are
 * relative with no leading slash, the root parent is the empty string, and client operations take
 * resource ids. The tests cover changes carried both ways, a conflicting rename, a folder delete,
 * a download failing mid-run, and failed sign-in and listing.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Google.Documents;
using Google.GData.Client;
using Google.GData.Documents;
using GarraNor;
using Xunit;

public class GoogleSyncTests
{
    string server, local;
    GoogleSyncEngine engine;
    DocumentsRequest web;

    void Start(string password, string proxy = null)
    {
        server = Harness.NewFolder("google-server");
        local = Harness.NewFolder("google-local");
        Harness.Write(Path.Combine(server, "Docs", "a.txt"), "hello");
        Harness.Write(Path.Combine(server, "top.txt"), "top");
        GoogleDocsServer.Start(server, "alice", "secret");
        DocumentsService service = new DocumentsService("test");
        service.setUserCredentials("alice", "secret");
        // web always uses the correct credentials, whatever password the engine is given.
        web = new DocumentsRequest(new RequestSettings("test", service.Credentials));
        engine = new GoogleSyncEngine(local, new StorageProvider(StorageProvider.Google.Name, "alice"), password, null, proxy);
    }

    /// <summary>
    /// This helper hides System.IO.File in this class, so the tests spell System.IO.File out in
    /// full.
    /// </summary>
    GoogleDocsSyncFile File(string path) { return (GoogleDocsSyncFile)engine.GetSyncFiles().Single(f => f.FilePath == path); }
    string[] Files() { return engine.GetSyncFiles().Select(f => f.FilePath).OrderBy(p => p).ToArray(); }
    string Errors() { return string.Join("; ", engine.ErrorList.Select(e => e.Operation + " " + e.Path)); }
    string OnServer(string path) { return System.IO.File.ReadAllText(Path.Combine(server, path)); }

    [Fact]
    public void SyncCarriesChangesBothWays()
    {
        Harness.UseOpener();
        Start("secret");
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal(new[] { "Docs/a.txt", "top.txt" }, Files());

        // Made locally: a folder with a file in it, and a file in the root; made on the server: one file.
        Harness.Write(Path.Combine(local, "in", "New", "n.txt"), "new");
        engine.ClientInsertFolder(Path.Combine(local, "in", "New"), null);
        // On this provider the empty string names the root, where the DropBox tests pass "/".
        engine.ClientInsertFile(Harness.Write(Path.Combine(local, "in", "up.txt"), "up"), "");
        Harness.Write(Path.Combine(server, "Docs", "made.txt"), "made on server");
        // Edited each way: a local copy of top.txt, and a.txt (kept offline) on the server.
        string topCopy = engine.OpenFile(File("top.txt"), false);
        engine.SynchronizeFile(File("Docs/a.txt"));
        for (int i = 0; i < 50 && !GuidManager.IsSyncGuid(engine.GetFileSyncGuid(File("Docs/a.txt"))); i++) Thread.Sleep(100);
        // a.txt is made an offline copy. Its file is found by name in the synced GUID folder,
        // three levels above the top.txt copy.
        string aCopy = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(topCopy))), engine.GetFileSyncGuid(File("Docs/a.txt"))), "a.txt").Single();
        System.IO.File.WriteAllText(topCopy, "top edited here");
        Thread.Sleep(50);
        System.IO.File.WriteAllText(Path.Combine(server, "Docs", "a.txt"), "edited on server");
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal("new", OnServer("New/n.txt"));
        Assert.Equal("up", OnServer("up.txt"));
        Assert.Equal("top edited here", OnServer("top.txt"));
        Assert.Equal("edited on server", System.IO.File.ReadAllText(aCopy));
        Assert.Equal(new[] { "Docs/a.txt", "Docs/made.txt", "New/n.txt", "top.txt", "up.txt" }, Files());

        // Renamed, moved and deleted, each way.
        string docs = File("Docs/a.txt").ParentId;
        engine.ClientRenameFileAndFolder(File("up.txt").ResourceId, "up2.txt");
        engine.ClientMoveFileAndFolder(File("New/n.txt").ResourceId, docs);
        engine.ClientDeleteFileAndFolder(File("Docs/made.txt"));
        // top.txt is renamed on both sides: the server's later rename wins.
        engine.ClientRenameFileAndFolder(File("top.txt").ResourceId, "mine.txt");
        // The entry is fetched by its new local name, mine.txt, which still carries the same
        // resource id.
        DocumentEntry top = (DocumentEntry)web.Service.Get(DocumentsListQuery.documentsBaseUri + "/" + File("mine.txt").ResourceId);
        top.Title.Text = "top2.txt";
        web.Service.Update(top);
        // Deleting through the Docs contents URI with the "*" etag unconditionally takes a.txt out
        // of that folder only. After the sync it is listed at the root as "a.txt".
        web.Delete(new System.Uri(web.BaseUri + "/" + docs + "/contents/" + File("Docs/a.txt").ResourceId), "*");
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal("up", OnServer("up2.txt"));
        Assert.Equal("new", OnServer("Docs/n.txt"));
        Assert.False(System.IO.File.Exists(Path.Combine(server, "Docs", "made.txt")));
        Assert.Equal("top edited here", OnServer("top2.txt"));
        Assert.Equal(new[] { "a.txt", "Docs/n.txt", "top2.txt", "up2.txt" }, Files());

        // A folder deleted here takes its files with it.
        web.Service.Delete(new System.Uri(DocumentsListQuery.documentsBaseUri + "/" + File("top2.txt").ResourceId), "*");
        engine.ClientDeleteFileAndFolder(engine.GetAllSyncFolders().Single(f => f.FolderName == "Docs"));
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.False(Directory.Exists(Path.Combine(server, "Docs")));
        Assert.Equal(new[] { "a.txt", "up2.txt" }, Files());

        // A server edit whose download fails is reported; the offline copy stays and the run goes on.
        string kept = System.IO.File.ReadAllText(aCopy);
        System.IO.File.WriteAllText(Path.Combine(server, "a.txt"), "edited, then gone");
        engine.ClientRenameFileAndFolder(File("up2.txt").ResourceId, "up3.txt");
        System.Uri gone = new System.Uri(DocumentsListQuery.documentsBaseUri + "/" + File("a.txt").ResourceId);
        // When CurrentIndexed reaches 1, the handler deletes a.txt on the server once; clearing
        // gone keeps it from firing again. The download of the edit then fails partway through the
        // run.
        engine.PropertyChanged += (sender, e) => { if (engine.CurrentIndexed == 1 && gone != null) { web.Service.Delete(gone, "*"); gone = null; } };
        Harness.Sync(engine);
        // Exactly one LocalUpdate error is reported, and the rename queued before the run still
        // reaches the server.
        Assert.Equal(Operation.LocalUpdate, Assert.Single(engine.ErrorList).Operation);
        Assert.Equal(kept, System.IO.File.ReadAllText(aCopy));
        Assert.Equal("up", OnServer("up3.txt"));
    }

    [Fact]
    public void WrongPasswordEndsTheRunWithAConnectError()
    {
        Start("wrong", "127.0.0.1:3128");
        Harness.Sync(engine);
        SyncError error = Assert.Single(engine.ErrorList);
        Assert.Equal(Operation.ConnectServer, error.Operation);
        // A failed sign-in stores no files.
        Assert.Empty(engine.GetSyncFiles());

        engine.UpdateCredential("secret");
        // An insert queued while the credential was wrong goes up on the first successful run.
        engine.ClientInsertFile(Harness.Write(Path.Combine(local, "in", "up.txt"), "up"), "");
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal("up", OnServer("up.txt"));
        Assert.Equal(new[] { "Docs/a.txt", "top.txt", "up.txt" }, Files());
        // A listing refused after the sign-in leaves the stored files as they are.
        bool refused = false;
        // On the first currentIndexed change the server restarts with a different password, so the
        // listing after sign-in is refused.
        engine.PropertyChanged += (sender, e) => { if (e.PropertyName == "currentIndexed" && !refused) { refused = true; GoogleDocsServer.Start(server, "alice", "changed"); } };
        Harness.Sync(engine);
        Assert.Equal(Operation.ConnectServer, Assert.Single(engine.ErrorList).Operation);
        Assert.Equal(new[] { "Docs/a.txt", "top.txt", "up.txt" }, Files());
        // The stored files and size remain from the last good run: 5 + 3 + 2 = 10 bytes for
        // "hello", "top" and "up".
        Assert.Equal(10, engine.StorageSize);
        // The "host:port" proxy string is read back through GoogleDocsServer.Proxy as an http URI
        // with a trailing slash.
        Assert.Equal(new System.Uri("http://127.0.0.1:3128/"), ((System.Net.WebProxy)GoogleDocsServer.Proxy).Address);
        engine.StopSync();
        engine.CloseMetadataConnection();
        // Once the metadata connection is closed, reading the file list throws.
        Assert.ThrowsAny<System.Exception>(() => engine.GetSyncFiles());
    }
}
