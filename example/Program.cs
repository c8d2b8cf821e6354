// The start: does the part of the front end that creates an engine. It starts the stand-in server
// for the provider named, creates the engine on the local folder, runs one sync and prints what
// came back. The stand-in keeps the account in STANDIN_ROOT (default "<local folder>.server")
// with the password STANDIN_PASSWORD (default "secret").
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GarraNor;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: example box|dropbox|google <local folder> <account> <password>");
            return 2;
        }
        string local = Path.GetFullPath(args[1]);
        string serverRoot = Environment.GetEnvironmentVariable("STANDIN_ROOT") ?? local.TrimEnd('/') + ".server";
        string serverPassword = Environment.GetEnvironmentVariable("STANDIN_PASSWORD") ?? "secret";
        UseDesktopOpener();

        BaseSyncEngine engine;
        switch (args[0])
        {
            case "box":
                BoxSync.Core.BoxNetServer.Start(serverRoot, args[2], serverPassword);
                engine = new BoxNetSyncEngine(local, new StorageProvider(StorageProvider.BoxNet.Name, args[2]), args[3], null);
                break;
            case "dropbox":
                AppLimit.CloudComputing.SharpBox.DropBoxServer.Start(serverRoot, args[2], serverPassword);
                engine = new DropBoxSyncEngine(local, new StorageProvider(StorageProvider.DropBox.Name, args[2]), args[3], null, Environment.GetEnvironmentVariable("PROXY"));
                break;
            case "google":
                Google.GData.Client.GoogleDocsServer.Start(serverRoot, args[2], serverPassword);
                engine = new GoogleSyncEngine(local, new StorageProvider(StorageProvider.Google.Name, args[2]), args[3], null, Environment.GetEnvironmentVariable("PROXY"));
                break;
            default:
                Console.Error.WriteLine("unknown provider: " + args[0]);
                return 2;
        }

        int code = RunOnce(engine);
        engine.CloseMetadataConnection();
        return code;
    }

    /// <summary>
    /// One sync, waited for; the errors and the synced files and folders are printed.
    /// </summary>
    public static int RunOnce(BaseSyncEngine engine)
    {
        ManualResetEvent done = new ManualResetEvent(false);
        engine.SyncCompleted += (sender, errors, notes, signal) => { if (signal == null) done.Set(); };
        engine.StartSync();
        if (!done.WaitOne(TimeSpan.FromMinutes(2)))
        {
            Console.WriteLine("sync did not complete");
            return 1;
        }
        Thread.Sleep(200);
        foreach (SyncError error in engine.ErrorList)
            Console.WriteLine("error: " + error.Operation + " " + error.Path + " " + error.Message);
        foreach (SyncFolder folder in AllFolders(engine, null))
            Console.WriteLine("folder: " + folder.FolderPath);
        foreach (SyncFile file in engine.GetSyncFiles())
            Console.WriteLine("file: " + file.FilePath + " (" + file.Length + " bytes)");
        Console.WriteLine("storage size: " + engine.StorageSize);
        return engine.ErrorList.Count == 0 ? 0 : 1;
    }

    private static IEnumerable<SyncFolder> AllFolders(BaseSyncEngine engine, SyncFolder parent)
    {
        foreach (SyncFolder folder in engine.GetSyncFolders(parent))
        {
            yield return folder;
            foreach (SyncFolder child in AllFolders(engine, folder))
                yield return child;
        }
    }

    /// <summary>
    /// Puts the stand-in desktop opener (stubs/xdg-open) first on PATH.
    /// </summary>
    public static void UseDesktopOpener()
    {
        string dir = AppContext.BaseDirectory;
        while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "xdg-open")))
            dir = Path.GetDirectoryName(dir);
        if (dir != null)
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "xdg-open") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }
}
