/*
 * Fills a server folder with Docs/report.txt, Docs/Old/old report.txt and notes.txt, starts
 * BoxNetServer on it for alice, syncs one engine once, and then runs one check after another on
 * that same engine: browsing by folder and by id, searching, opening files into GUID folders,
 * offline copies, and clearing the temp folder. Each step builds on the metadata and local copies
 * the earlier steps left behind, so the order matters. For example, the final ClearTempFolder
 * check relies on opened still holding the copy that was downloaded again after its deletion.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BoxSync.Core;
using GarraNor;
using Xunit;

public class BoxNetBrowseTests
{
    [Fact]
    public void BrowseSearchOpenAndKeepOfflineCopies()
    {
        // UseOpener returns the opener's log, and the check further down expects one line per
        // OpenFile call, each holding the opened path.
        string log = Harness.UseOpener();
        string server = Harness.NewFolder("box-server"), local = Harness.NewFolder("box-local");
        Harness.Write(Path.Combine(server, "Docs", "report.txt"), "report");
        Harness.Write(Path.Combine(server, "Docs", "Old", "old report.txt"), "old");
        Harness.Write(Path.Combine(server, "notes.txt"), "notes");
        BoxNetServer.Start(server, "alice", "secret");
        BoxNetSyncEngine engine = new BoxNetSyncEngine(local, new StorageProvider(StorageProvider.BoxNet.Name, "alice"), "secret", null);
        Harness.Sync(engine);

        // Browse: the root, a folder, by id.
        SyncFolder docs = Assert.Single(engine.GetSyncFolders(null));
        // Passing null asks for the root, which holds only Docs. Old shows up only when Docs is
        // asked for, while GetAllSyncFolders returns both levels.
        Assert.Equal("Old", Assert.Single(engine.GetSyncFolders(docs)).FolderName);
        Assert.Equal(new[] { "Docs", "Old" }, engine.GetAllSyncFolders().Select(f => f.FolderName).OrderBy(p => p));
        List<SyncFile> files; List<SyncFolder> folders;
        // With a null folder, the listing holds only the root's own items, notes.txt and Docs, and
        // nothing deeper such as report.txt or Old.
        engine.QueryFilesAndFolders(null, engine.CurrentProvider, null, out files, out folders, false);
        Assert.Equal(new[] { "notes.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Docs" }, folders.Select(f => f.FolderName));
        engine.QueryFilesAndFolders(docs, engine.CurrentProvider, null, out files, out folders, false);
        Assert.Equal(new[] { "report.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Old" }, folders.Select(f => f.FolderName));
        BoxNetSyncFile report = (BoxNetSyncFile)files[0];
        // Ids taken from a listing look the same items up again directly.
        Assert.Equal("report.txt", engine.GetSyncFile(report.Id).FileName);
        Assert.Equal("Docs", engine.GetSyncFolder(((BoxNetSyncFolder)docs).Id).FolderName);

        // Search: the whole account, and under a folder.
        engine.SearchFileAndFolder("report", null, out files, out folders);
        // The search matches part of a name across the whole account, so it finds both report
        // files, one in Docs and one in Docs/Old; the results are sorted because their order is
        // not fixed.
        Assert.Equal(new[] { "old report.txt", "report.txt" }, files.Select(f => f.FileName).OrderBy(n => n));
        // "old" also matches the folder Old, so the match ignores case, and every result stays
        // under Docs.
        engine.SearchFileAndFolder("old", docs, out files, out folders);
        Assert.Equal(new[] { "old report.txt" }, files.Select(f => f.FileName));
        Assert.Equal(new[] { "Old" }, folders.Select(f => f.FolderName));
        // The folder has the same id as Docs but carries bob's provider, and nothing is found, so
        // the search depends on the folder's account as well as its id.
        engine.SearchFileAndFolder("old", new BoxNetSyncFolder(((BoxNetSyncFolder)docs).Id, "0", "Docs", new StorageProvider(StorageProvider.BoxNet.Name, "bob"), 0, false, null), out files, out folders);
        Assert.Empty(files);

        // Open: downloaded into a GUID folder the first time, the same copy the second.
        using (StreamReader reader = new StreamReader(engine.GetServerStream(report.Id)))
            Assert.Equal("report", reader.ReadToEnd());
        string opened = engine.OpenFile(report, false);
        Assert.Equal("report", File.ReadAllText(opened));
        // The copy lands in a folder named after the file's sync GUID, and a second call returns
        // the same path.
        Assert.Equal(Path.GetFileName(Path.GetDirectoryName(opened)), engine.GetFileSyncGuid(report));
        Assert.Equal(opened, engine.OpenFile(report, false));
        // Waits before reading the log, so both opener calls have had time to write their lines.
        Thread.Sleep(500);
        Assert.Equal(new[] { opened, opened }, File.ReadAllLines(log));
        // A copy deleted from its GUID folder is downloaded again.
        File.Delete(opened);
        opened = engine.OpenFile(report, false);
        Assert.Equal("report", File.ReadAllText(opened));

        // Offline copies: a synchronized file gets a synced GUID folder; unsynchronized, it is gone.
        SyncFile notes = engine.GetSyncFiles().Single(f => f.FileName == "notes.txt");
        engine.SynchronizeFile(notes);
        // Polls up to 50 times at 100 ms each, about 5 s, until the file's GUID becomes a sync
        // GUID; the ?? "" keeps null away from IsSyncGuid while the file has no GUID yet.
        for (int i = 0; i < 50 && !GuidManager.IsSyncGuid(engine.GetFileSyncGuid(notes) ?? ""); i++) Thread.Sleep(100);
        // A synced GUID folder sits under Metadata/BoxNet/<account> inside the local folder.
        string synced = Path.Combine(local, "Metadata", "BoxNet", "alice", engine.GetFileSyncGuid(notes));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(synced, "notes.txt")));
        engine.UnSynchronizeFile(notes);
        Assert.False(Directory.Exists(synced));
        Assert.True(string.IsNullOrEmpty(engine.GetFileSyncGuid(notes)));
        engine.SearchFileAndFolder("notes", null, out files, out folders);
        // Unsynchronizing removes only the local copy; the file itself is still found by a search.
        Assert.Single(files);

        // ClearTempFolder keeps an edited copy and drops an untouched one, also of a file deleted on the server.
        string old = engine.OpenFile(engine.GetSyncFiles().Single(f => f.FileName == "old report.txt"), false);
        File.Delete(Path.Combine(server, "Docs", "Old", "old report.txt"));
        Harness.Sync(engine);
        // The file deleted on the server drops out of the list after the sync, but its opened copy
        // is left on disk until ClearTempFolder runs.
        Assert.Equal(new[] { "notes.txt", "report.txt" }, engine.GetSyncFiles().Select(f => f.FileName).OrderBy(n => n));
        // Moving the write time a minute ahead makes this copy count as edited, while old's copy
        // keeps the time it was downloaded and counts as untouched.
        File.SetLastWriteTime(opened, System.DateTime.Now.AddMinutes(1));
        engine.ClearTempFolder();
        Assert.True(File.Exists(opened));
        Assert.False(File.Exists(old));
    }
}
