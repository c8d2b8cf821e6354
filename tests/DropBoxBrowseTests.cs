/*
 * Tests browsing, searching, opening and categorizing through DropBoxSyncEngine against a server
 * that serves a temporary folder. Start seeds that folder with a nested pair of documents and two
 * root files, starts DropBoxServer over it, builds an engine on a fresh local folder and runs one
 * full sync, so every later query reads the metadata that sync stored. On this provider,
 * slash-rooted paths such as /Docs/report.txt serve as lookup keys for files, folders and
 * categories. The browse test also follows opened copies through GUID folders, offline copies
 * through synced GUID folders, and their removal by ClearTempFolder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppLimit.CloudComputing.SharpBox;
using GarraNor;
using Xunit;

public class DropBoxBrowseTests
{
    /// <summary>
    /// Set by Start for the running test; xUnit makes a new instance for each test, so nothing
    /// carries over between tests.
    /// </summary>
    DropBoxSyncEngine engine;
    string local, server;

    void Start()
    {
        server = Harness.NewFolder("dropbox-server");
        local = Harness.NewFolder("dropbox-local");
        Harness.Write(Path.Combine(server, "Docs", "report.txt"), "report");
        Harness.Write(Path.Combine(server, "Docs", "Old", "old report.txt"), "old");
        Harness.Write(Path.Combine(server, "notes.txt"), "notes");
        Harness.Write(Path.Combine(server, "README"), "read me");
        // The engine's password must match these credentials for its sync to sign in.
        DropBoxServer.Start(server, "alice", "secret");
        engine = new DropBoxSyncEngine(local, new StorageProvider(StorageProvider.DropBox.Name, "alice"), "secret", null, null);
        Harness.Sync(engine);
        // Start fails here on any sign-in or first-sync error, so later failures point at the
        // feature under test.
        Assert.Empty(engine.ErrorList);
    }

    [Fact]
    public void BrowseSearchOpenAndKeepOfflineCopies()
    {
        // UseOpener is called before Start so that files opened later go through the test opener.
        // The returned log lists each opened path, one per line.
        string log = Harness.UseOpener();
        Start();

        // Browse: the root "/", a folder, by path.
        SyncFolder docs = Assert.Single(engine.GetSyncFolders(null));
        Assert.Equal("/Docs", docs.FolderPath);
        Assert.Equal("/Docs/Old", Assert.Single(engine.GetSyncFolders(docs)).FolderPath);
        List<SyncFile> files; List<SyncFolder> folders;
        // A null category with false for the last flag lists direct children only: the two root
        // files and /Docs, but nothing inside /Docs.
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
        Assert.Equal(new[] { "/notes.txt", "/README" }, files.Select(f => f.FilePath).OrderBy(n => n));
        Assert.Equal(new[] { "/Docs" }, folders.Select(f => f.FolderPath));
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, null, out files, out folders, false);
        Assert.Equal(new[] { "/Docs/report.txt" }, files.Select(f => f.FilePath));
        Assert.Equal(new[] { "/Docs/Old" }, folders.Select(f => f.FolderPath));
        SyncFile report = engine.GetSyncFile("/Docs/report.txt");
        // The length is the byte count of "report", which is 6.
        Assert.Equal(6, report.Length);
        Assert.Equal("/Docs", engine.GetSyncFolder("/Docs").FolderPath);

        // Search: the whole account, and under a folder.
        engine.SearchFileAndFolder("report", null, out files, out folders);
        // Search works by substring, and here "old" also matches the folder "Old", so case does
        // not matter. Under docs the search reaches nested levels, finding both /Docs/Old and the
        // file inside it.
        Assert.Equal(new[] { "/Docs/Old/old report.txt", "/Docs/report.txt" }, files.Select(f => f.FilePath).OrderBy(n => n));
        engine.SearchFileAndFolder("old", docs, out files, out folders);
        Assert.Equal(new[] { "/Docs/Old/old report.txt" }, files.Select(f => f.FilePath));
        Assert.Equal(new[] { "/Docs/Old" }, folders.Select(f => f.FolderPath));

        // Open: downloaded into a GUID folder the first time, the same copy the second.
        using (StreamReader reader = new StreamReader(engine.GetServerStream("/Docs/report.txt")))
            Assert.Equal("report", reader.ReadToEnd());
        // The copy lands in a folder named with the file's sync GUID. The second open returns the
        // same path without a new folder, yet both opens reach the opener.
        string opened = engine.OpenFile(report, false);
        Assert.Equal("report", File.ReadAllText(opened));
        Assert.Equal(Path.GetFileName(Path.GetDirectoryName(opened)), engine.GetFileSyncGuid(report));
        Assert.Equal(opened, engine.OpenFile(report, false));
        // The sleep gives the opener time to write its log before it is read.
        Thread.Sleep(500);
        Assert.Equal(new[] { opened, opened }, File.ReadAllLines(log));
        // A copy deleted from its GUID folder is downloaded again.
        File.Delete(opened);
        // With the copy deleted, opening the file downloads it again.
        opened = engine.OpenFile(report, false);
        Assert.Equal("report", File.ReadAllText(opened));
        Assert.Equal("read me", File.ReadAllText(engine.OpenFile(engine.GetSyncFile("/README"), false)));

        // Offline copies: a synchronized file gets a synced GUID folder; unsynchronized, it is gone.
        SyncFile notes = engine.GetSyncFile("/notes.txt");
        engine.SynchronizeFile(notes);
        // SynchronizeFile completes in the background, so this polls up to 50 × 100 ms (5 s) for a
        // sync GUID. A null GUID becomes "", which IsSyncGuid rejects, so the loop keeps waiting.
        for (int i = 0; i < 50 && !GuidManager.IsSyncGuid(engine.GetFileSyncGuid(notes) ?? ""); i++) Thread.Sleep(100);
        // Three levels up from the copy (its GUID folder, that folder's parent, one more) is where
        // the synced GUID folder is expected.
        string synced = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(opened))), engine.GetFileSyncGuid(notes));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(synced, "notes.txt")));
        // Unsynchronizing deletes the synced folder and clears the file's GUID.
        engine.UnSynchronizeFile(notes);
        Assert.False(Directory.Exists(synced));
        Assert.True(string.IsNullOrEmpty(engine.GetFileSyncGuid(notes)));

        // ClearTempFolder keeps an edited copy and drops an untouched one, also of a file deleted on the server.
        string old = engine.OpenFile(engine.GetSyncFile("/Docs/Old/old report.txt"), false);
        // The file is removed on the server after its copy is opened. After the sync its entry is
        // gone, but the copy is still on disk for ClearTempFolder to judge.
        File.Delete(Path.Combine(server, "Docs", "Old", "old report.txt"));
        Harness.Sync(engine);
        Assert.Null(engine.GetSyncFile("/Docs/Old/old report.txt"));
        // A write time one minute ahead marks the report copy as edited, so ClearTempFolder keeps
        // it and drops the untouched copy.
        File.SetLastWriteTime(opened, System.DateTime.Now.AddMinutes(1));
        engine.ClearTempFolder();
        Assert.True(File.Exists(opened));
        Assert.False(File.Exists(old));
    }

    [Fact]
    public void CategoriesAreSetQueriedAndRemoved()
    {
        Start();
        CategoryObject work = new CategoryObject(3, "Work");
        SyncFolder docs = engine.GetSyncFolder("/Docs");
        // The file is tagged with false and the folder with true. The folder's tag reaches the
        // files inside it, which is why querying /Docs by category lists report.txt.
        engine.SetCategory("/notes.txt", work.Id, false);
        engine.SetCategory("/Docs", work.Id, true);
        List<SyncFile> files; List<SyncFolder> folders;
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Equal(new[] { "/notes.txt" }, files.Select(f => f.FilePath));
        Assert.Equal(new[] { "/Docs" }, folders.Select(f => f.FolderPath));
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Equal(new[] { "/Docs/report.txt" }, files.Select(f => f.FilePath));
        // With true, the query walks every level and returns files tagged directly or through
        // /Docs, including the one in /Docs/Old.
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, true);
        Assert.Equal(new[] { "/Docs/Old/old report.txt", "/Docs/report.txt", "/notes.txt" }, files.Select(f => f.FilePath).OrderBy(n => n));

        // Removing the folder's tag with true also strips it from its contents, leaving /Docs
        // empty for this category. RemoveAllCategoryOf then clears the directly tagged file.
        engine.RemoveIndividualCategory("/Docs", work.Id, true);
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Empty(files);
        Assert.Empty(folders);
        engine.RemoveAllCategoryOf(work.Id);
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, work, out files, out folders, false);
        Assert.Empty(files);
    }
}
