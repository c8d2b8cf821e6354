using System;
using System.IO;
using System.Threading;
using GarraNor;
using Xunit;

// The stand-in servers are one per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    public static string NewFolder(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// One run, as the program starts it, waited for until SyncCompleted marks its end.
    /// </summary>
    public static void Sync(BaseSyncEngine engine)
    {
        ManualResetEvent done = new ManualResetEvent(false);
        SyncCompletedHandler handler = (sender, errors, notes, signal) => { if (signal == null) done.Set(); };
        engine.SyncCompleted += handler;
        engine.ErrorList.Clear();
        engine.StartSync();
        Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)), "SyncCompleted was not raised");
        engine.SyncCompleted -= handler;
        Thread.Sleep(100);
    }

    /// <summary>
    /// The stand-in desktop opener goes first on PATH; what it opens is logged in the file returned.
    /// </summary>
    public static string UseOpener()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "xdg-open"))) dir = Path.GetDirectoryName(dir);
        string path = Environment.GetEnvironmentVariable("PATH");
        string opener = Path.Combine(dir, "stubs", "xdg-open");
        if (!path.StartsWith(opener)) Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
        string log = Path.Combine(NewFolder("opened"), "log");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        return log;
    }
}
