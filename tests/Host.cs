using System;
using System.IO;
using BetterReadyUp;

// The stand-ins hold static state, as the game does.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Puts a text (for null, nothing) in place of a file for one test, then puts the file back.
sealed class FileSwap : IDisposable
{
    readonly string path;
    readonly byte[] saved;

    FileSwap(string path, string text)
    {
        this.path = path;
        saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        if (text == null) File.Delete(path);
        else File.WriteAllText(path, text);
    }

    public static FileSwap Cfg(string text) => new FileSwap(Path.Combine("BepInEx", "config", "com.telberia.betterreadyup.cfg"), text);
    public static FileSwap BesidePlugin(string name, string text) => new FileSwap(Path.Combine(Path.GetDirectoryName(typeof(BetterReadyUpPlugin).Assembly.Location), name), text);

    public void Dispose()
    {
        if (saved == null) File.Delete(path);
        else File.WriteAllBytes(path, saved);
    }

    // What the plugin logs on the console while the action runs.
    public static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}
