/*
 * Polls the USB-IO device in a loop, writes input snapshots to stdout, and lets a background
 * thread end the loop through a shared flag. Main parses the options and opens the device. It
 * exits with code 2 if opening throws and code 3 if no device is found. Each pass calls ctlInOut
 * with zeroed outputs and counts failures toward a close-and-reopen cycle. On success it compares
 * the first two input bytes with the last ones written. The loop reads the stop flag once per
 * pass, so a STOP takes effect only after the current call and sleep finish.
 */
using System;
using System.Threading;
using USB_IO_Family32;

// usb-io-bridge: thin protocol wrapper around the USB-IO device (USB_IO_Family32.dll).
//
// USAGE: usb-io-bridge.exe [--interval=<ms>] [--emit-always]
//
// On stdin, accepts the line "STOP" to terminate cleanly.
//
// stdout: One JSON object per line, emitted when the input snapshot changed
//         (or on every poll with --emit-always). The first snapshot, and the
//         first one after a recovery, is always emitted. Flushed after each line.
//   {"j1":<byte>,"j2":<byte>,"ts":<unix_ms>}
//
// stderr: Single-line JSON log events
//   {"level":"info"|"warn"|"error","msg":"..."}
//
// On DLL errors (e.g. device unplugged), after 10 failures in a row we
// close the device, wait 500 ms and reopen it. After 20 recovery attempts
// without a successful data frame the process exits with code 4.

class Program
{
    const int MaxRecoveries = 20;

    /// <summary>
    /// Marked volatile so the main loop sees the write made on the stdin thread rather than a
    /// cached false.
    /// </summary>
    static volatile bool stop = false;

    static int Main(string[] args)
    {
        int interval = 0;
        bool emitAlways = false;

        foreach (var a in args)
        {
            if (a.StartsWith("--interval="))
            {
                // A malformed or negative value is ignored and the interval stays 0, which makes
                // the loop yield instead of sleep between polls.
                if (int.TryParse(a.Substring("--interval=".Length), out int v) && v >= 0)
                {
                    interval = v;
                }
            }
            else if (a == "--emit-always")
            {
                emitAlways = true;
            }
        }

        ioCtl dev = new ioCtl();
        int deviceCount = 0;

        try
        {
            deviceCount = dev.openDevice();
        }
        catch (Exception e)
        {
            LogError("openDevice exception: " + e.Message);
            return 2;
        }

        if (deviceCount <= 0)
        {
            LogError("no USB-IO device found, count=" + deviceCount);
            return 3;
        }

        LogInfo("opened deviceCount=" + deviceCount + " intervalMs=" + interval);

        // Runs as a background thread so that a ReadLine still blocked on stdin does not keep the
        // process alive after Main returns.
        Thread stdinWatcher = new Thread(WatchStdin);
        stdinWatcher.IsBackground = true;
        stdinWatcher.Name = "stdin-watch";
        stdinWatcher.Start();

        ioCtl.ST_CTL_OUTPUT[] output = new ioCtl.ST_CTL_OUTPUT[2];
        ioCtl.ST_CTL_INPUT input = new ioCtl.ST_CTL_INPUT();
        int consecutiveErrors = 0;
        int recoveries = 0;
        byte lastJ1 = 0;
        byte lastJ2 = 0;
        bool firstEmit = true;

        while (!stop)
        {
            // Both output entries are reset before every call, so the device is always sent port 0
            // with data 0; only the input, passed by ref, comes back filled.
            output[0].Port = 0; output[0].Data = 0;
            output[1].Port = 0; output[1].Data = 0;

            bool sawException = false;
            int ret = 0;
            try
            {
                ret = dev.ctlInOut(ref input, output, 0);
            }
            catch (Exception e)
            {
                LogError("ctlInOut exception: " + e.Message);
                // The value -999 only marks the exception in the rc log line; sawException is what
                // counts it as a failure.
                ret = -999;
                sawException = true;
            }

            if (sawException || ret != 0)
            {
                consecutiveErrors++;
                // Logs the 1st, 2nd, 3rd and 10th failure of a run and stays silent for the others
                // until the counter resets.
                if (consecutiveErrors <= 3 || consecutiveErrors == 10)
                {
                    LogWarn("ctlInOut rc=" + ret + " (" + consecutiveErrors + " in a row)");
                }
                if (consecutiveErrors >= 10)
                {
                    recoveries++;
                    LogWarn("attempting recovery " + recoveries + "/" + MaxRecoveries);
                    try
                    {
                        dev.closeDevice();
                    }
                    catch
                    {
                    }
                    Thread.Sleep(500);

                    int reopenDeviceCount = 0;
                    try
                    {
                        reopenDeviceCount = dev.openDevice();
                    }
                    catch (Exception e)
                    {
                        LogError("reopen exception: " + e.Message);
                    }

                    if (reopenDeviceCount > 0)
                    {
                        LogInfo("device reopened, count=" + reopenDeviceCount);
                    }
                    else
                    {
                        LogError("reopen failed, count=" + reopenDeviceCount);
                    }

                    // Reset whether or not the reopen worked, so another 10 failures are needed
                    // before the next attempt; firstEmit forces the next good snapshot out even if
                    // the bytes are unchanged.
                    consecutiveErrors = 0;
                    firstEmit = true;

                    // Checked after the reopen, so the 20th attempt returns 4 even if that reopen
                    // reported devices; recoveries goes back to 0 only on a successful read.
                    if (recoveries >= MaxRecoveries)
                    {
                        LogError("giving up after " + MaxRecoveries + " recovery attempts");
                        return 4;
                    }
                }
            }
            else
            {
                consecutiveErrors = 0;
                recoveries = 0;
                byte j1 = 0, j2 = 0;
                // Missing or short Data leaves a byte at 0; for example, a one-byte array gives j2
                // = 0.
                if (input.Data != null)
                {
                    if (input.Data.Length > 0) j1 = input.Data[0];
                    if (input.Data.Length > 1) j2 = input.Data[1];
                }

                if (firstEmit || j1 != lastJ1 || j2 != lastJ2 || emitAlways)
                {
                    // Gives milliseconds since the Unix epoch; UtcNow keeps the value independent
                    // of the local time zone.
                    long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                    Console.WriteLine("{\"j1\":" + j1 + ",\"j2\":" + j2 + ",\"ts\":" + ts + "}");
                    Console.Out.Flush();
                    lastJ1 = j1;
                    lastJ2 = j2;
                    firstEmit = false;
                }
            }

            Sleep(interval);
        }

        try
        {
            dev.closeDevice();
        }
        catch
        {
        }

        LogInfo("closed");
        return 0;
    }

    static void WatchStdin()
    {
        try
        {
            string line;
            // When stdin closes, ReadLine returns null and the thread ends without setting stop,
            // so polling continues. The match is made after trimming and ignores case, so " stop "
            // also stops the loop.
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Equals("STOP", StringComparison.OrdinalIgnoreCase))
                {
                    stop = true;
                    return;
                }
            }
        }
        catch
        {
        }
    }

    static void Sleep(int ms)
    {
        // With an interval of 0 the thread only gives up its time slice, so it polls as fast as
        // ctlInOut returns.
        if (ms <= 0)
        {
            Thread.Yield();
            return;
        }
        Thread.Sleep(ms);
    }

    static void LogInfo(string msg) { WriteStderr("info", msg); }
    static void LogWarn(string msg) { WriteStderr("warn", msg); }
    static void LogError(string msg) { WriteStderr("error", msg); }

    static void WriteStderr(string level, string msg)
    {
        Console.Error.WriteLine("{\"level\":\"" + level + "\",\"msg\":\"" + EscapeJson(msg) + "\"}");
    }

    static string EscapeJson(string s)
    {
        if (s == null) return "";
        // Escapes backslashes and quotes and turns line breaks into spaces, which keeps each log
        // event on a single stderr line.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
    }
}
