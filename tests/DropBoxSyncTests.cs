/*
 * Tests two-way sync through DropBoxSyncEngine. Local inserts, renames, moves and deletes are
 * queued with the Client* methods and carried up on the next Harness.Sync, while changes written
 * straight into the server folder come down. Start seeds the server folder and builds the engine
 * with a given password, an optional saved token stream and an optional proxy, so one setup covers
 * sign-in failures and token reuse. The helpers read the engine's file list, join ErrorList into
 * assertion messages and read server files by relative path; each run's outcome is judged through
 * ErrorList.
 */
using System.IO;
using System.Linq;
using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.Common.Net.Web;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using GarraNor;
using Xunit;

public class DropBoxSyncTests
{
    string server, local;
    DropBoxSyncEngine engine;

    /// <summary>
    /// The engine is both stored in the field and returned. The server accepts only its fixed
    /// credentials, so passing another password here tests rejection.
    /// </summary>
    DropBoxSyncEngine Start(string password, Stream token = null, string proxy = null)
    {
        server = Harness.NewFolder("dropbox-server");
        local = Harness.NewFolder("dropbox-local");
        Harness.Write(Path.Combine(server, "Docs", "a.txt"), "hello");
        Harness.Write(Path.Combine(server, "top.txt"), "top");
        DropBoxServer.Start(server, "alice", "secret");
        return engine = new DropBoxSyncEngine(local, new StorageProvider(StorageProvider.DropBox.Name, "alice"), password, token, proxy);
    }

    /// <summary>
    /// This helper hides System.IO.File inside the class, which is why the tests spell
    /// System.IO.File out in full.
    /// </summary>
    DropBoxSyncFile File(string path) { return (DropBoxSyncFile)engine.GetSyncFiles().Single(f => f.FilePath == path); }
    string[] Files() { return engine.GetSyncFiles().Select(f => f.FilePath).OrderBy(p => p).ToArray(); }
    /// <summary>
    /// Formats each error as "Operation Path" so that a failed count assertion shows what went
    /// wrong.
    /// </summary>
    string Errors() { return string.Join("; ", engine.ErrorList.Select(e => e.Operation + " " + e.Path)); }
    string OnServer(string path) { return System.IO.File.ReadAllText(Path.Combine(server, path)); }

    [Fact]
    public void SyncCarriesChangesBothWays()
    {
        Harness.UseOpener();
        Start("secret");
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal(new[] { "/Docs/a.txt", "/top.txt" }, Files());

        // Made locally: a folder with a file in it, and a file in the root.
        Harness.Write(Path.Combine(local, "in", "New", "n.txt"), "new");
        // The folder is inserted with its file already inside, and that single call puts n.txt on
        // the server. A null parent places the folder at the root.
        engine.ClientInsertFolder(Path.Combine(local, "in", "New"), null);
        // Write returns the path it wrote, which goes straight to ClientInsertFile; "/" names the
        // root as the parent.
        engine.ClientInsertFile(Harness.Write(Path.Combine(local, "in", "up.txt"), "up"), "/");
        // Made on the server, and edited each way.
        Harness.Write(Path.Combine(server, "Docs", "s.txt"), "from server");
        // Both copies are opened before the edits. The local edit to top.txt must go up, and the
        // server edit to a.txt must overwrite this opened copy.
        string topCopy = engine.OpenFile(File("/top.txt"), false);
        string aCopy = engine.OpenFile(File("/Docs/a.txt"), false);
        System.IO.File.WriteAllText(topCopy, "top edited here");
        System.Threading.Thread.Sleep(20);
        System.IO.File.WriteAllText(Path.Combine(server, "Docs", "a.txt"), "edited on server");
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal("new", OnServer("New/n.txt"));
        Assert.Equal("up", OnServer("up.txt"));
        Assert.Equal("top edited here", OnServer("top.txt"));
        Assert.Equal("edited on server", System.IO.File.ReadAllText(aCopy));
        // After the server edit the copy keeps its path, so its GUID folder is reused.
        Assert.Equal(aCopy, engine.OpenFile(File("/Docs/a.txt"), false));
        Assert.Equal(new[] { "/Docs/a.txt", "/Docs/s.txt", "/New/n.txt", "/top.txt", "/up.txt" }, Files());

        // Renamed, moved and deleted, each way.
        engine.ClientRenameFileAndFolder("/up.txt", "up2.txt");
        engine.ClientMoveFileAndFolder("/New", "/Docs");
        Assert.Contains("/Docs/New/n.txt", Files());
        // The server side moves s.txt to the root and deletes top.txt, so the next sync applies a
        // server move and a server delete alongside the local rename and move.
        System.IO.File.Move(Path.Combine(server, "Docs", "s.txt"), Path.Combine(server, "s2.txt"));
        System.IO.File.Delete(Path.Combine(server, "top.txt"));
        Harness.Sync(engine);

        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal("up", OnServer("up2.txt"));
        Assert.Equal("new", OnServer("Docs/New/n.txt"));
        Assert.Equal(new[] { "/Docs/a.txt", "/Docs/New/n.txt", "/s2.txt", "/up2.txt" }, Files());

        // s2.txt came in with the last sync: its offline copy is edited, and goes up with a new file.
        engine.SynchronizeFile(File("/s2.txt"));
        // Waits up to 5 s (50 × 100 ms) for the offline copy's GUID to become a sync GUID.
        for (int i = 0; i < 50 && !GuidManager.IsSyncGuid(engine.GetFileSyncGuid(File("/s2.txt")) ?? ""); i++) System.Threading.Thread.Sleep(100);
        string guid = engine.GetFileSyncGuid(File("/s2.txt"));
        // The offline copy lives at local/Sync/DropBox/<account>/<guid>/s2.txt. Editing it in
        // place is what the next sync uploads.
        System.IO.File.WriteAllText(Path.Combine(local, "Sync", "DropBox", "alice", guid, "s2.txt"), "s2 edited here");
        engine.ClientInsertFile(Harness.Write(Path.Combine(local, "in", "late.txt"), "late"), "/");
        engine.ClientDeleteFileAndFolder(File("/up2.txt"));
        // Renaming /Docs immediately renames every path below it in the listing.
        engine.ClientRenameFileAndFolder("/Docs", "Papers");
        Assert.Contains("/Papers/New/n.txt", Files());
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.False(System.IO.File.Exists(Path.Combine(server, "up2.txt")));
        Assert.Equal("s2 edited here", OnServer("s2.txt"));
        Assert.Equal("late", OnServer("late.txt"));
        Assert.Equal("new", OnServer("Papers/New/n.txt"));
        // The GUID is unchanged after the upload, so the offline copy keeps its folder.
        Assert.Equal(guid, engine.GetFileSyncGuid(File("/s2.txt")));
        Assert.Equal(new[] { "/late.txt", "/Papers/a.txt", "/Papers/New/n.txt", "/s2.txt" }, Files());
    }

    [Fact]
    public void ARenameTheServerRefusesIsUndoneOnce()
    {
        Start("secret");
        Harness.Write(Path.Combine(server, "b.txt"), "b");
        Harness.Sync(engine);
        // Renaming onto the existing b.txt is refused by the server. The run reports one Rename
        // error, and the listing returns to /top.txt.
        engine.ClientRenameFileAndFolder("/top.txt", "b.txt");
        Harness.Sync(engine);
        Assert.Equal(Operation.Rename, Assert.Single(engine.ErrorList).Operation);
        Assert.Equal(new[] { "/b.txt", "/Docs/a.txt", "/top.txt" }, Files());
        // The next run is error-free, so the refused rename is not tried again.
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
    }

    [Fact]
    public void StopSyncEndsTheRunOnceWithNothingCarried()
    {
        Start("secret");
        Harness.Sync(engine);
        engine.ClientInsertFile(Harness.Write(Path.Combine(local, "in", "up.txt"), "up"), "/");
        int ends = 0;
        System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false);
        // Only completions whose last argument is null are counted.
        engine.SyncCompleted += (sender, errors, notes, signal) => { if (signal == null) { ends++; done.Set(); } };
        engine.StartSync();
        // StopSync comes straight after StartSync, yet exactly one completion is expected.
        engine.StopSync();
        Assert.True(done.WaitOne(10000));
        // The extra second gives any late second completion time to show up in the count.
        System.Threading.Thread.Sleep(1000);
        Assert.Equal(1, ends);
        // The stopped run carried nothing, but the queued insert stays pending and goes up on the
        // next full sync.
        Assert.False(System.IO.File.Exists(Path.Combine(server, "up.txt")));

        Harness.Sync(engine);
        Assert.Equal("up", OnServer("up.txt"));
    }

    [Fact]
    public void WrongPasswordEndsTheRunWithAConnectErrorUntilTheCredentialIsUpdated()
    {
        Start("wrong", proxy: "proxy.example:8080");
        // The proxy string is split at the colon into host and port on the shared
        // WebRequestManager instance.
        Assert.Equal("proxy.example", WebRequestManager.Instance.ProxyHost);
        Assert.Equal(8080, WebRequestManager.Instance.ProxyPort);
        Harness.Sync(engine);
        // A wrong password gives a single ConnectServer error, not one error per file.
        Assert.Equal(Operation.ConnectServer, Assert.Single(engine.ErrorList).Operation);

        // UpdateCredential replaces the password for later runs without rebuilding the engine.
        engine.UpdateCredential("secret");
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        // StorageSize is 5 bytes for "hello" plus 3 for "top", giving 8.
        Assert.Equal(8, engine.StorageSize);
        engine.StopSync();
        engine.CloseMetadataConnection();
        // Once the metadata connection is closed, reading the file list throws.
        Assert.ThrowsAny<System.Exception>(() => engine.GetSyncFiles());
    }

    [Fact]
    public void ASavedTokenSignsInWithoutThePassword()
    {
        Start("secret");
        CloudStorage storage = new CloudStorage();
        // The token comes from signing in directly with the SharpBox client, serialized to a
        // stream. An engine given this stream syncs even though its password is wrong.
        Stream token = storage.SerializeSecurityToken(storage.Open(DropBoxConfiguration.GetStandardConfiguration(), new DropBoxCredentials { UserName = "alice", Password = "secret" }));
        StorageProvider provider = new StorageProvider(StorageProvider.DropBox.Name, "alice");
        engine = new DropBoxSyncEngine(Harness.NewFolder("dropbox-token"), provider, "not the password", token, null);
        Harness.Sync(engine);
        Assert.True(engine.ErrorList.Count == 0, Errors());
        Assert.Equal(new[] { "/Docs/a.txt", "/top.txt" }, Files());

        // Bytes that are not a serialized token, together with the wrong password, end the run
        // with exactly one error.
        engine = new DropBoxSyncEngine(Harness.NewFolder("dropbox-forged"), provider, "not the password", new MemoryStream(System.Text.Encoding.UTF8.GetBytes("forged")), null);
        Harness.Sync(engine);
        Assert.Single(engine.ErrorList);
    }
}
