/*
 * A shared xUnit fixture starts one host Session on a new temporary data folder that is seeded
 * with a RimTalk config file. HostTest resets windows, profiles, the summary switch, the game and
 * messages before each test. Because every test class shares the "host" collection, xUnit runs
 * them one after another on that single session. ChatServerProcess starts ChatServer.dll as a
 * child process on a free port and records the lines it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RimTalkMemoryChain;
using Verse;
using Xunit;

/// <summary>One host session for the whole run: the game loads its mods once a process.</summary>
public class HostFixture
{
    public readonly Session Session;

    public HostFixture()
    {
        // A GUID folder name keeps each run's data separate.
        string data = Path.Combine(Path.GetTempPath(), "rmt-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "Config"));
        // RimTalk's saved variables hold a stale memory_chain entry from before start-up.
        File.WriteAllText(Path.Combine(data, "Config", "Mod_cj.rimtalk_RimTalkMod.xml"),
            "<SettingsBlock><variableNames><li>memory_chain</li></variableNames><variableTexts><li>STALE MEMORY</li></variableTexts></SettingsBlock>");
        // The config file is written before the Session starts so that the session can read it at
        // start-up.
        Session = new Session(data);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

[Collection("host")]
public abstract class HostTest
{
    protected readonly Session Host;

    protected HostTest(HostFixture fixture)
    {
        Host = fixture.Session;
        // Iterates a copy of the window list while closing each window.
        foreach (Window w in Find.WindowStack.Windows.ToList()) w.Close();
        RimTalkMemoryChain.ModSettings.ApiProfiles.Clear();
        RimTalkMemoryChain.ModSettings.EnableSummary = true;
        Game.InitNewGame();
        Messages.Live.Clear();
        // Clears messages after the new game, then runs two frames so the reset state is drawn.
        Session.Frames(2);
    }

    /// <summary>
    /// Looked up on every access, so it follows the current world after InitNewGame or LoadGame.
    /// </summary>
    protected static DialogueLedger Ledger => Find.World.GetComponent<DialogueLedger>();

    /// <summary>
    /// Runs the commands in order and joins their outputs with newlines.
    /// </summary>
    protected string Run(params string[] commands) => string.Join("\n", commands.Select(Host.Execute));

    /// <summary>Runs frames (a sixtieth of a second each) until the condition holds or the time is up.</summary>
    protected static bool FramesUntil(Func<bool> condition, double seconds)
    {
        // The deadline uses wall-clock time. A condition that is already true returns at once
        // without running a frame, and a condition that is always false turns this into a timed
        // wait.
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until) return false;
            Verse.Root.Frame();
            Thread.Sleep(16);
        }
        return true;
    }
}

/// <summary>The chat-completions stand-in, started as its own process on a free port.</summary>
public sealed class ChatServerProcess : IDisposable
{
    private readonly Process process;
    public readonly List<string> Lines = new List<string>();
    public readonly List<DateTime> RequestTimes = new List<DateTime>();
    public readonly int Port;
    public string Url => $"http://127.0.0.1:{Port}/v1/chat/completions";

    /// <summary>Ports 43150-43199 contain 4315, the Player2 marker; others are picked when not wanted.</summary>
    public ChatServerProcess(bool player2Port, params string[] args)
    {
        // Takes the first free port out of 50, starting at 43150 or at 45100.
        Port = Enumerable.Range(player2Port ? 43150 : 45100, 50).First(Free);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ChatServer.dll"));
        info.ArgumentList.Add(Port.ToString());
        foreach (string a in args) info.ArgumentList.Add(a);
        process = Process.Start(info);
        var ready = new ManualResetEventSlim();
        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null) return;
            // Output arrives on another thread, so both lists are changed under the Lines lock.
            lock (Lines) { Lines.Add(e.Data); if (e.Data.StartsWith("request")) RequestTimes.Add(DateTime.Now); }
            if (e.Data.StartsWith("listening")) ready.Set();
        };
        process.BeginOutputReadLine();
        // Fails the test if "listening" has not been printed within 20 seconds.
        Assert.True(ready.Wait(TimeSpan.FromSeconds(20)), "chat server did not start");
    }

    private static bool Free(int port)
    {
        // A port counts as free if a loopback listener can bind to it and release it.
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    public string[] Requests() { lock (Lines) return Lines.Where(l => l.StartsWith("request")).ToArray(); }

    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited, and that
    /// exception is ignored.
    /// </summary>
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
}
