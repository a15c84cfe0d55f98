/*
 * Session owns the per-token files and the log, and Start resets them before each run; each test
 * then checks Main's exit code, the files it leaves behind and the log.
 */
using System;
using System.IO;
using Xunit;

// Main works in the folder beside the exe, so these tests and the end-to-end ones never run in
// parallel.
[CollectionDefinition("Main", DisableParallelization = true)]
public class MainCollection { }

internal static class Session {
    internal static readonly string Directory = AppDomain.CurrentDomain.BaseDirectory;
    internal const string Token = "0123abcd";
    internal static readonly string Settings = Path.Combine(Directory, Token + ".settings");
    internal static readonly string Queue = Path.Combine(Directory, Token + ".queue");
    internal static readonly string Log = Path.Combine(Directory, "bridge.log");

    /// <summary>
    /// Clears settings and both log files, names active as the running session, writes settings
    /// when given and always leaves an empty queue.
    /// </summary>
    internal static void Start(string active, string settings) {
        foreach (string file in new[] { Settings, Log, Log + ".1" }) File.Delete(file);
        File.WriteAllText(Path.Combine(Directory, "active-session.txt"), active + "\n");
        if (settings != null) File.WriteAllText(Settings, settings);
        File.WriteAllBytes(Queue, new byte[0]);
    }

    /// <summary>
    /// Sharing read, write and delete lets the log be read while Main may still hold it open or
    /// roll it over; a missing file reads as empty.
    /// </summary>
    internal static string ReadLog() {
        if (!File.Exists(Log)) return "";
        using (var stream = new FileStream(Log, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            return new StreamReader(stream).ReadToEnd();
    }
}

[Collection("Main")]
public class MainTests {
    [Fact]
    public void BadArgumentsExitWith2() {
        Assert.Equal(2, GiftBridge.Main(new string[0]));
        Assert.Equal(2, GiftBridge.Main(new[] { "0123abcg" }));
    }

    [Fact]
    public void AnotherSessionExitsWith0AndDeletesThisTokensFiles() {
        Session.Start("ffffffff", "ws://127.0.0.1:1/\n*\nnormal\n");
        Assert.Equal(0, GiftBridge.Main(new[] { Session.Token }));
        Assert.False(File.Exists(Session.Settings));
        Assert.False(File.Exists(Session.Queue));
        Assert.Equal("", Session.ReadLog());
    }

    [Fact]
    public void InvalidSettingsAreLoggedAndTheLogRollsOverPast1MiB() {
        // Two lines, missing the third, make the settings invalid.
        Session.Start(Session.Token, "ws://127.0.0.1:1/\n*\n");
        // The old log plus the new line passes 1 MiB, so the old contents move whole to
        // bridge.log.1 and the new log holds one timestamped line.
        string old = new string('x', 1048576 - 20) + "\n";
        File.WriteAllText(Session.Log, old);
        Assert.Equal(0, GiftBridge.Main(new[] { Session.Token }));
        Assert.Equal(old, File.ReadAllText(Session.Log + ".1"));
        Assert.Matches(@"^\S+ \S+Z Cannot start: invalid session settings\r?\n$",
            Session.ReadLog());
        Assert.False(File.Exists(Session.Settings));
    }

    [Fact]
    public void NoRunningGameIsLogged() {
        // No process with the game's name is started here.
        Session.Start(Session.Token, "wss://127.0.0.1:1/\nRose\nnormal\n");
        Assert.Equal(0, GiftBridge.Main(new[] { Session.Token }));
        Assert.EndsWith("Z No running game, bridge stopped" + Environment.NewLine,
            Session.ReadLog());
    }

    [Fact]
    public void MissingSettingsFileStopsTheBridgeWithExit1() {
        // No settings file at all is a failure, exit 1, yet the queue is still removed.
        Session.Start(Session.Token, null);
        Assert.Equal(1, GiftBridge.Main(new[] { Session.Token }));
        Assert.Contains("Z Bridge stopped: ", Session.ReadLog());
        Assert.False(File.Exists(Session.Queue));
    }
}
