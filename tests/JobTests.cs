using System;
using System.IO;
using Xunit;

/// <summary>
/// The jobs of shared/JOBS.md, each run on both programs: "probe" is the FT245RL probe on the D2XX
/// stand-in (P1-P4), "bridge" is usb-io-bridge on the USB_IO_Family32 stand-in (B1-B4).
/// </summary>
public class JobTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("pins").FullName;
    string Pins => Path.Combine(dir, "pins.txt");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>The probe's or the bridge's output folder, beside this test project's, in the same configuration.</summary>
    static string OutputFolder(string rig)
    {
        var tfm = new DirectoryInfo(AppContext.BaseDirectory);
        // Four steps up from the running folder, so for root/tests/bin/Debug/TFM the root is root,
        // and the bridge is then looked for in root/usb-io-bridge/bin/Debug/TFM.
        string root = tfm.Parent.Parent.Parent.Parent.FullName;
        return Path.Combine(root, rig == "probe" ? "ft245-probe" : "usb-io-bridge", "bin", tfm.Parent.Name, tfm.Name);
    }

    Child Start(string rig, params string[] args) => rig == "probe"
        ? new Child(Path.Combine(OutputFolder(rig), "ft245-probe.dll"), "FTD2XX_PINS", Pins, args)
        : new Child(Path.Combine(OutputFolder(rig), "usb-io-bridge.dll"), "USB_IO_PINS", Pins, args);

    /// <summary>Replaces the pins file by a rename, so the program never reads it half-written.</summary>
    void SetPins(string text)
    {
        File.WriteAllText(Pins + ".new", text);
        // Moving with overwrite set swaps the finished file in place of the old one.
        File.Move(Pins + ".new", Pins, true);
    }

    [Theory]
    [InlineData("probe", "5|200", "5,0|200,0")]
    [InlineData("bridge", "5 9|5 200|17 200", "5,9|5,200|17,200")]
    public void Stream_prints_the_first_snapshot_and_each_change(string rig, string states, string snapshots)
    {
        // Each state is one pins file's content and pairs by index with the snapshot expected from
        // it; the probe's states hold one number, so its j2 stays 0.
        string[] pins = states.Split('|'), expected = snapshots.Split('|');
        SetPins(pins[0]);
        using (var child = Start(rig, "--interval=20"))
        {
            for (int i = 0; i < pins.Length; i++)
            {
                // The first state is written before the start, and each later one must yield
                // exactly one new line, so a snapshot comes out on each change and not on each
                // poll.
                if (i > 0) SetPins(pins[i]);
                Assert.Equal(expected[i], child.NextSnapshot());
            }
        }
        // With --emit-always the unchanged last state must still give two equal lines, even though
        // the interval argument is not a number.
        using (var child = Start(rig, "--emit-always", "--interval=abc"))
        {
            Assert.Equal(expected[^1], child.NextSnapshot());
            Assert.Equal(expected[^1], child.NextSnapshot());
        }
    }

    [Theory]
    [InlineData("probe", "5", "7", "7,0")]
    [InlineData("bridge", "5 9", "7 7", "7,7")]
    public void Stop_line_closes_and_exits_0(string rig, string state, string changed, string snapshot)
    {
        SetPins(state);
        using var child = Start(rig, "--interval=20");
        child.NextSnapshot();
        // This line must not stop the program, since a later change still comes out; the padded,
        // lowercase "stop" does stop it, with exit code 0.
        child.Send("STOP now");
        SetPins(changed);
        Assert.Equal(snapshot, child.NextSnapshot());
        child.Send("  stop  ");
        Assert.Equal(0, child.WaitExit());
        // The log is read after exit, from the stderr lines already collected.
        child.WaitLog("\"closed\"");
    }

    [Theory]
    [InlineData("probe", "5", "7", "7,0")]
    [InlineData("bridge", "5 9", "7 7", "7,7")]
    public void End_of_stdin_keeps_polling(string rig, string state, string changed, string snapshot)
    {
        SetPins(state);
        using var child = Start(rig, "--interval=20");
        child.NextSnapshot();
        // With stdin at its end the program keeps running and still reports the next change.
        child.CloseStdin();
        SetPins(changed);
        Assert.Equal(snapshot, child.NextSnapshot());
    }

    [Theory]
    [InlineData("probe", "no FTDI device found")]
    [InlineData("bridge", "no USB-IO device found")]
    public void No_device_exits_3(string rig, string message)
    {
        // No pins file is written, so for the bridge openDevice finds no device.
        using var child = Start(rig);
        Assert.Equal(3, child.WaitExit());
        child.WaitLog("{\"level\":\"error\",\"msg\":\"" + message);
    }

    [Fact]
    public void Probe_without_driver_exits_3()
    {
        // Only these two files are copied, so the probe runs in a folder without the ftd2xx.dll it
        // looks for.
        foreach (var file in new[] { "ft245-probe.dll", "ft245-probe.runtimeconfig.json" })
            File.Copy(Path.Combine(OutputFolder("probe"), file), Path.Combine(dir, file));
        SetPins("5");
        using var child = new Child(Path.Combine(dir, "ft245-probe.dll"), "FTD2XX_PINS", Pins);
        Assert.Equal(3, child.WaitExit());
        child.WaitLog("{\"level\":\"error\",\"msg\":\"ftd2xx.dll not found");
    }

    [Theory]
    [InlineData("probe", "5", "5,0")]
    [InlineData("bridge", "5 9", "5,9")]
    public void Read_failures_reopen_the_device_or_exit_4(string rig, string state, string snapshot)
    {
        SetPins(state);
        using var child = Start(rig, "--interval=10");
        Assert.Equal(snapshot, child.NextSnapshot());
        // With the file gone each read fails; bringing it back after the first recovery attempt
        // must reopen the device, while a second loss runs all 20 attempts and ends with exit code
        // 4.
        File.Delete(Pins);
        child.WaitLog("attempting recovery 1/20");
        SetPins(state);
        child.WaitLog("device reopened");
        Assert.Equal(snapshot, child.NextSnapshot());
        File.Delete(Pins);
        child.WaitLog("attempting recovery 20/20");
        child.WaitLog("giving up");
        Assert.Equal(4, child.WaitExit());
    }
}
