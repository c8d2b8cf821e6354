/*
 * Tests browsing, searching, opening, categorizing and sharing through GoogleSyncEngine against
 * GoogleDocsServer, which serves a temporary folder. Unlike the DropBox tests, items are addressed
 * by resource id and matched by FileName or FolderName instead of by path. Start seeds two nested
 * documents and a root file, runs one sync and checks it had no errors. NewEngine builds another
 * engine on the same local folder and account, which some steps use to act as a program started
 * again before its first sync. Sharing is checked by reading the document entry back and listing
 * its users.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Google.GData.Client;
using GarraNor;
using Xunit;

public class GoogleBrowseTests
{
    GoogleSyncEngine engine;
    string server, local;

    void Start()
    {
        server = Harness.NewFolder("google-server");
        local = Harness.NewFolder("google-local");
        Harness.Write(Path.Combine(server, "Docs", "report.txt"), "report");
        Harness.Write(Path.Combine(server, "Docs", "Old", "old report.txt"), "old");
        Harness.Write(Path.Combine(server, "notes.txt"), "notes");
        GoogleDocsServer.Start(server, "alice", "secret");
        engine = NewEngine();
        Harness.Sync(engine);
        Assert.Empty(engine.ErrorList);
    }

    GoogleSyncEngine NewEngine() { return new GoogleSyncEngine(local, new StorageProvider(StorageProvider.Google.Name, "alice"), "secret", null, null); }

    /// <summary>
    /// Looks a file up by its bare name. Single throws on duplicates, so names must be unique
    /// across every folder in these fixtures.
    /// </summary>
    GoogleDocsSyncFile File(string name) { return (GoogleDocsSyncFile)engine.GetSyncFiles().Single(f => f.FileName == name); }

    [Fact]
    public void BrowseSearchOpenAndKeepOfflineCopies()
    {
        string log = Harness.UseOpener();
        Start();

        // Browse: the root, a folder, by resource id.
        GoogleDocsSyncFolder docs = (GoogleDocsSyncFolder)Assert.Single(engine.GetSyncFolders(null));
        Assert.Equal("Docs", docs.FolderName);
        Assert.Equal("Old", Assert.Single(engine.GetSyncFolders(docs)).FolderName);
        Assert.Equal(new[] { "Docs", "Old" }, engine.GetAllSyncFolders().Select(f => f.FolderName).OrderBy(n => n));
        List<SyncFile> files; List<SyncFolder> folders;
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
        Assert.Equal(new[] { "notes.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Docs" }, folders.Select(f => f.FolderName));
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, null, out files, out folders, false);
        Assert.Equal(new[] { "report.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Old" }, folders.Select(f => f.FolderName));
        // This file's ResourceId is the key used below by GetSyncFile, GetServerStream and
        // DownloadFile.
        GoogleDocsSyncFile report = (GoogleDocsSyncFile)files[0];
        Assert.Equal("report.txt", engine.GetSyncFile(report.ResourceId).FileName);
        Assert.Equal("Docs", engine.GetSyncFolder(docs.ResourceId).FolderName);

        // Search: the whole account, and under a folder.
        engine.SearchFileAndFolder("report", null, out files, out folders);
        Assert.Equal(new[] { "old report.txt", "report.txt" }, files.Select(f => f.FileName).OrderBy(n => n));
        engine.SearchFileAndFolder("old", docs, out files, out folders);
        Assert.Equal(new[] { "old report.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Old" }, folders.Select(f => f.FolderName));
        // A folder with the same resource id but another account's provider finds nothing, so
        // search is scoped by provider as well as by folder id.
        engine.SearchFileAndFolder("old", new GoogleDocsSyncFolder(docs.ResourceId, "", "Docs", new StorageProvider(StorageProvider.Google.Name, "bob"), 0, false, null), out files, out folders);
        Assert.Empty(files);

        // Open: downloaded into a GUID folder the first time, the same copy the second; downloads.
        using (StreamReader reader = new StreamReader(engine.GetServerStream(report.ResourceId)))
            Assert.Equal("report", reader.ReadToEnd());
        string opened = engine.OpenFile(report, false);
        Assert.Equal("report", System.IO.File.ReadAllText(opened));
        Assert.Equal(Path.GetFileName(Path.GetDirectoryName(opened)), engine.GetFileSyncGuid(report));
        Assert.Equal(opened, engine.OpenFile(report, false));
        // The sleep gives the opener time to write its log before it is read.
        Thread.Sleep(500);
        Assert.Equal(new[] { opened, opened }, System.IO.File.ReadAllLines(log));
        // Given only an id, DownloadFile returns a path of its own choosing; given a target path,
        // it saves the file there and returns that path.
        Assert.Equal("report", System.IO.File.ReadAllText(engine.DownloadFile(report.ResourceId)));
        string saved = Path.Combine(local, "saved.txt");
        Assert.Equal(saved, engine.DownloadFile(report.ResourceId, saved));

        // Offline copies: a synchronized file gets a synced GUID folder; unsynchronized, it is gone.
        GoogleDocsSyncFile notes = File("notes.txt");
        engine.SynchronizeFile(notes);
        // Polls up to 5 s (50 × 100 ms) for the background SynchronizeFile to give the file a sync
        // GUID.
        for (int i = 0; i < 50 && !GuidManager.IsSyncGuid(engine.GetFileSyncGuid(notes)); i++) Thread.Sleep(100);
        string synced = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(opened))), engine.GetFileSyncGuid(notes));
        // GetFileInGuid resolves the file held inside a GUID folder, so the test never names the
        // file within it.
        Assert.Equal("notes", System.IO.File.ReadAllText(engine.GetFileInGuid(synced)));
        engine.UnSynchronizeFile(notes);
        Assert.False(Directory.Exists(synced));
        Assert.True(string.IsNullOrEmpty(engine.GetFileSyncGuid(notes)));

        // ClearTempFolder keeps an edited copy and drops an untouched one.
        string old = engine.OpenFile(File("old report.txt"), false);
        // A write time one minute ahead marks the report copy as edited, so ClearTempFolder keeps
        // it and drops the untouched old report copy.
        System.IO.File.SetLastWriteTime(opened, System.DateTime.Now.AddMinutes(1));
        engine.ClearTempFolder();
        Assert.True(System.IO.File.Exists(opened));
        Assert.False(System.IO.File.Exists(old));

        // A copy deleted from its GUID folder is downloaded again.
        System.IO.File.Delete(opened);
        // The copy ClearTempFolder kept has just been deleted, and opening the file downloads it
        // again.
        Assert.Equal("report", System.IO.File.ReadAllText(engine.OpenFile(report, false)));

        // A delete sent straight to the server, by a program started again that has not synced yet.
        engine = NewEngine();
        // A fresh engine that has not synced can still delete on the server by resource id and
        // name. True reports the delete; a second attempt on the now-missing item returns false.
        Assert.True(engine.ServerDeleteFileAndFolder(notes.ResourceId, notes.FileName));
        Assert.False(System.IO.File.Exists(Path.Combine(server, "notes.txt")));
        Assert.False(engine.ServerDeleteFileAndFolder(notes.ResourceId, notes.FileName));
    }

    [Fact]
    public void CategoriesAreSetQueriedAndRemoved()
    {
        Start();
        CategoryObject work = new CategoryObject(3, "Work"), home = new CategoryObject(4, "Home");
        GoogleDocsSyncFolder docs = (GoogleDocsSyncFolder)engine.GetSyncFolders(null).Single();
        engine.SetCategory(File("notes.txt").ResourceId, work.Id, false);
        // notes.txt carries two categories, and removing one later must leave the other in place.
        engine.SetCategory(File("notes.txt").ResourceId, home.Id, false);
        // True on the folder makes its category reach the files inside, which is how report.txt
        // matches below.
        engine.SetCategory(docs.ResourceId, work.Id, true);
        List<SyncFile> files; List<SyncFolder> folders;
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Equal(new[] { "notes.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Docs" }, folders.Select(f => f.FolderName));
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Equal(new[] { "report.txt" }, files.Select(f => f.FileName));

        // With true, the category is removed from the folder and its contents, and only for this
        // category id.
        engine.RemoveIndividualCategory(docs.ResourceId, work.Id, true);
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Empty(files);
        Assert.Empty(folders);
        engine.RemoveAllCategoryOf(work.Id);
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Empty(files);
        // Home on notes.txt survives RemoveAllCategoryOf for Work, so removal goes by category id.
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, home, out files, out folders, false);
        Assert.Equal(new[] { "notes.txt" }, files.Select(f => f.FileName));
    }

    [Fact]
    public void SharingAddsChangesAndRemovesReadersAndWriters()
    {
        Start();
        string id = File("notes.txt").ResourceId;
        ShareUser owner = new ShareUser("alice", ShareUser.RoleValue.owner, ShareUser.ScopeType.user);
        ShareUser bob = new ShareUser("bob@example.org", ShareUser.RoleValue.reader, ShareUser.ScopeType.user);
        ShareUser carol = new ShareUser("carol@example.org", ShareUser.RoleValue.writer, ShareUser.ScopeType.user);
        // Each call reads the entry back from the server through the current engine field and
        // returns "email:role" pairs sorted as text.
        string Users() => string.Join(" ", engine.GetShareUsers(engine.GetDocumentEntry(id)).Select(u => u.Email + ":" + u.Role).OrderBy(u => u));

        // The first share comes from a program started again that has not synced yet.
        engine = NewEngine();
        // ShareWith works on an engine that has not synced yet, and the sync that follows marks
        // the file shared in the stored listing.
        engine.ShareWith(new[] { owner, bob, carol }, id);
        Assert.Equal("alice:owner bob@example.org:reader carol@example.org:writer", Users());
        Harness.Sync(engine);
        Assert.True(File("notes.txt").IsShared);

        // ShareWith replaces the whole list: the reader becomes a writer, and the writer left out
        // of the list is removed.
        engine.ShareWith(new[] { owner, new ShareUser("bob@example.org", ShareUser.RoleValue.writer, ShareUser.ScopeType.user) }, id);
        Assert.Equal("alice:owner bob@example.org:writer", Users());
        engine.ShareWith(new[] { owner }, id);
        Assert.Equal("alice:owner", Users());
        // An entry with no scope value that is listed again is kept.
        ShareUser anyone = new ShareUser(null, ShareUser.RoleValue.reader, ShareUser.ScopeType.@default);
        // This user's email is null, so it prints as ":reader" and sorts before the owner. Sharing
        // the same list twice leaves it listed once and raises no error.
        engine.ShareWith(new[] { owner, anyone }, id);
        engine.ShareWith(new[] { owner, anyone }, id);
        Assert.Equal(":reader alice:owner", Users());
        engine.ShareWith(new[] { owner }, id);
        // With only the owner left, the sync clears IsShared.
        Harness.Sync(engine);
        Assert.False(File("notes.txt").IsShared);

        // MarkIsShared sets the flag in the stored listing directly, without a sync.
        engine.MarkIsShared(id, true);
        Assert.True(File("notes.txt").IsShared);
        // An id unknown to the server gives null rather than an exception.
        Assert.Null(engine.GetDocumentEntry("file:missing"));
    }
}
