using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SeparateWallets.Tests;

/// A peer of the example, started as a process in a folder of its own; it reads its console lines.
internal sealed class Peer : IDisposable
{
    private static readonly string Example = Path.Combine(AppContext.BaseDirectory.Replace(
        Path.Combine("tests", "bin"), Path.Combine("example", "bin")).Replace("tests" + Path.DirectorySeparatorChar, "example" + Path.DirectorySeparatorChar), "example.dll");
    private readonly Process process;
    private readonly List<string> lines = new();
    internal readonly string Folder;

    internal Peer(string folder, params string[] args)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Example);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    internal static string NewFolder() => Path.Combine(Path.GetTempPath(), "sw-" + Guid.NewGuid().ToString("N"));

    /// A host in a new temporary folder, and the port it listens on.
    internal static Peer Host(out int port, params string[] args) => HostIn(NewFolder(), out port, args);

    internal static Peer HostIn(string folder, out int port, params string[] args)
    {
        var peer = new Peer(folder, new[] { "host" }.Concat(args).ToArray());
        port = int.Parse(peer.WaitFor("listening on").Split(':')[^1]);
        return peer;
    }

    /// A client that joins the host on that port, once its player has spawned.
    internal static Peer Join(int port, string name, string id, params string[] args)
    {
        var peer = new Peer(NewFolder(), new[] { "join", "127.0.0.1:" + port, "--name", name, "--id", id }.Concat(args).ToArray());
        peer.WaitFor("joined as " + name);
        return peer;
    }

    internal string[] Lines { get { lock (lines) return lines.ToArray(); } }

    internal void Send(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// The first line from index on that contains the text.
    internal string WaitFor(string text, int from = 0, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            string found = Lines.Skip(from).FirstOrDefault(line => line.Contains(text));
            if (found != null) return found;
            Thread.Sleep(30);
        }
        throw new Xunit.Sdk.XunitException($"No line with '{text}'. Output:\n" + string.Join("\n", Lines.TakeLast(40)));
    }

    /// Runs the command and returns its output, up to the echo of the next command.
    internal string[] Run(string command)
    {
        int from = Lines.Length;
        Send(command, "wait 0");
        WaitFor("> wait 0", from);
        string[] output = Lines.Skip(from).ToArray();
        return output.Skip(1).TakeWhile(line => line != "> wait 0").ToArray();
    }

    /// The screen, once it has a line with the text (after repeated looks).
    internal string[] Screen(string text = "", int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            string[] screen = Run("screen");
            if (screen.Any(line => line.Contains(text))) return screen;
            if (clock.Elapsed.TotalSeconds > seconds)
                throw new Xunit.Sdk.XunitException($"No screen line with '{text}':\n" + string.Join("\n", screen));
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        try
        {
            Send("quit");
            if (!process.WaitForExit(5000)) process.Kill();
        }
        catch (Exception e) when (e is IOException || e is InvalidOperationException) { process.Kill(); }
    }
}
