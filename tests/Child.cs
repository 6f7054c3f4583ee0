using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

/// <summary>
/// One of the two programs started as its parent program starts it, `dotnet NAME.dll ARGS` with the
/// pins file's path in the environment; every wait is bounded and Dispose ends the process.
/// </summary>
sealed class Child : IDisposable
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

    readonly Process process;
    readonly BlockingCollection<string> stdout = new BlockingCollection<string>();
    readonly BlockingCollection<string> stderr = new BlockingCollection<string>();

    public Child(string dll, string pinsVariable, string pinsPath, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment[pinsVariable] = pinsPath;
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>The next stdout line as "j1,j2", after checking that its ts is the time now in Unix ms.</summary>
    public string NextSnapshot()
    {
        Assert.True(stdout.TryTake(out string line, Bound), "no stdout line in time");
        using var json = JsonDocument.Parse(line);
        var ts = DateTimeOffset.FromUnixTimeMilliseconds(json.RootElement.GetProperty("ts").GetInt64());
        Assert.InRange(ts, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        return json.RootElement.GetProperty("j1").GetInt32() + "," + json.RootElement.GetProperty("j2").GetInt32();
    }

    /// <summary>Reads stderr up to the first line that holds text.</summary>
    public void WaitLog(string text)
    {
        string line;
        do Assert.True(stderr.TryTake(out line, Bound), "no stderr line holding " + text + " in time");
        while (!line.Contains(text));
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    public void CloseStdin() => process.StandardInput.Close();

    public int WaitExit()
    {
        Assert.True(process.WaitForExit(Bound), "still running");
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
