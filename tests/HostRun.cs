/*
 * Runs the host example once as a child process, feeds it a fixed list of events on standard input
 * and keeps every line it prints with the seconds since start. The environment is rebuilt for each
 * run, so perf and skin settings come only from the test's own env pairs, and every run gets a
 * fresh data directory unless a test passes one to share saved settings. Lines starting with "> "
 * mark where each event begins; After and Seconds use them to cut the output into one slice per
 * event, and InOrder and Count are the text checks the tests build on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace XCskin.Tests;

/// <summary>One start of the host example with the events typed in; keeps each printed line and when it came.</summary>
public sealed class HostRun
{
    private readonly List<(double At, string Line)> _lines = new();

    public HostRun(string[] events, string args = "", string? userDir = null, params (string Key, string Value)[] env)
    {
        // DOTNET_HOST_PATH, when set, is the dotnet executable running the tests; otherwise
        // "dotnet" is looked up on the path.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        // Removed so a value in the caller's own environment cannot switch perf or the skin on;
        // pairs passed in env are set afterwards and win.
        psi.Environment.Remove("XCSKIN_PERF");
        psi.Environment.Remove("XCSKIN_SELECTED_NECROBINDER");
        // A fresh temporary directory per run keeps saved settings from leaking between runs
        // unless the same userDir is passed twice.
        psi.Environment["XDG_DATA_HOME"] = userDir ?? NewUserDir();
        foreach (var (key, value) in env) psi.Environment[key] = value;

        var clock = Stopwatch.StartNew();
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(string.Join("\n", events) + "\n");
        // Closing stdin lets the host see the end of its events and exit; the read loop below
        // stops only when stdout closes.
        p.StandardInput.Close();
        string? line;
        while ((line = p.StandardOutput.ReadLine()) != null) _lines.Add((clock.Elapsed.TotalSeconds, line));
        // 60 s per run; a hang or a non-zero exit fails the test.
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(0, p.ExitCode);
    }

    public static string NewUserDir() => Directory.CreateTempSubdirectory("xcskin-user").FullName;

    public string All => string.Join("\n", _lines.Select(l => l.Line));

    /// <summary>What the nth typing of the event printed, up to the next event.</summary>
    public string After(string evt, int nth = 0) => string.Join("\n", Section(evt, nth).Select(l => l.Line));

    /// <summary>Seconds from the event to the next one (or the end).</summary>
    public double Seconds(string evt, int nth = 0)
    {
        var start = _lines.Where(l => l.Line == "> " + evt).ElementAt(nth).At;
        // FirstOrDefault yields a tuple with At 0 when no later event exists, so the check below
        // then takes the last line's time; for example, an event at 1.2 s followed by one at 2.0 s
        // gives 0.8.
        var next = _lines.FirstOrDefault(l => l.At > start && l.Line.StartsWith("> ")).At;
        return (next > 0 ? next : _lines[^1].At) - start;
    }

    private IEnumerable<(double At, string Line)> Section(string evt, int nth)
    {
        // ElementAt throws when the event was typed fewer than nth + 1 times; the slice excludes
        // the event's own line and stops before the next "> " line.
        var index = _lines.Select((l, i) => (l, i)).Where(x => x.l.Line == "> " + evt).ElementAt(nth).i;
        return _lines.Skip(index + 1).TakeWhile(l => !l.Line.StartsWith("> "));
    }

    /// <summary>Each part appears in the text, each after the one before.</summary>
    public static void InOrder(string text, params string[] parts)
    {
        var at = 0;
        foreach (var part in parts)
        {
            // Each search starts where the previous part ended, so parts may not overlap: in
            // "abcd", "ab" then "bc" fails.
            var found = text.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{part}' not found in order in:\n{text}");
            at = found + part.Length;
        }
    }

    /// <summary>
    /// Split gives one more piece than there are non-overlapping matches: "x-x" split on "x" gives
    /// three pieces, so 2; text without the part gives 0.
    /// </summary>
    public static int Count(string text, string part) => text.Split(part).Length - 1;
}
