/*
 * Polls an FTDI chip's eight data pins through the D2XX driver (ftd2xx.dll, reached by P/Invoke)
 * and reports the pin byte as JSON Lines. Main parses arguments, opens the device with
 * OpenAndConfigure, and starts a background thread that watches stdin and sets the shared volatile
 * stop flag. The main loop then reads the pins with FT_GetBitMode until stop is set. After ten
 * failed reads in a row it closes and reopens the device, and it quits with exit code 4 after
 * twenty recovery attempts with no successful read between them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// FT245RL (D2XX) probe
///
/// Reads the byte currently held on the FT245RL's 8-bit parallel
/// bus and emits a JSON Lines event per change (or per read with
/// --emit-always). Optional --interval=&lt;ms&gt; sets the polling delay.
///
/// 全ピンを INPUT 方向に固定し、async bit-bang mode (mode 1) で
/// 現在のピン状態を 1 バイトとして読み取る。
///
///   stdout (JSON Lines):
///     {"j1":<byte>,"j2":0,"ts":<unix_ms>}   on byte change
///
///   stderr (JSON Lines, for logs/diagnostics only):
///     {"level":"info","msg":"..."}
///     {"level":"warn","msg":"..."}
///     {"level":"error","msg":"..."}
///
///   stdin: optional. When a line reading "STOP" is received, the program
///   closes the device and exits cleanly. EOF on stdin is treated as "keep
///   running".
/// </summary>
class Program
{
    /// <summary>
    /// D2XX status values. In Main, FT_DEVICE_NOT_FOUND gives exit code 3 and any other non-OK open
    /// status gives exit code 2.
    /// </summary>
    const uint FT_OK = 0;
    const uint FT_INVALID_HANDLE = 1;
    const uint FT_DEVICE_NOT_FOUND = 2;
    const uint FT_DEVICE_NOT_OPENED = 3;

    const byte BIT_MODE_RESET = 0x00;
    const byte BIT_MODE_ASYNC_BB = 0x01;    // 全ピンをバイト I/O に転用 (all input)
    /// <summary>
    /// Bit flags that are OR'ed together so one FT_Purge call clears both the receive and transmit
    /// buffers.
    /// </summary>
    const uint FT_PURGE_RX = 0x01;
    const uint FT_PURGE_TX = 0x02;

    /// <summary>
    /// Written by the stdin-watch thread and read by the polling loop. volatile makes sure the loop
    /// sees the change instead of a cached value.
    /// </summary>
    static volatile bool stop = false;

    static int Main(string[] args)
    {
        int intervalMs = 0;
        bool emitAlways = false;

        foreach (var a in args)
        {
            // Unknown arguments are ignored. An unparsable or negative interval such as
            // "--interval=abc" or "--interval=-5" leaves intervalMs at 0, which makes Sleep yield
            // instead of wait.
            if (a.StartsWith("--interval="))
            {
                if (int.TryParse(a.Substring("--interval=".Length), out int v) && v >= 0)
                    intervalMs = v;
            }
            else if (a == "--emit-always")
            {
                emitAlways = true;
            }
        }

        uint status = OpenAndConfigure(out IntPtr handle);
        if (status != FT_OK)
        {
            // OpenAndConfigure also returns FT_DEVICE_NOT_FOUND when ftd2xx.dll cannot be loaded,
            // so a missing driver and a missing device both exit with 3.
            return status == FT_DEVICE_NOT_FOUND ? 3 : 2;
        }

        // IsBackground lets the process end when Main returns, even while this thread is blocked
        // in ReadLine.
        var thr = new Thread(WatchStdin) { IsBackground = true, Name = "stdin-watch" };
        thr.Start();

        byte lastByte = 0xFF;
        bool firstEmit = true;
        int consecutiveFailures = 0;
        int recoveryAttempts = 0;
        const int RecoveryThresholdFailures = 10;
        const int MaxRecoveryAttempts = 20;

        while (!stop)
        {
            byte pin = 0xFF;
            uint r;
            // An exception is turned into status 0xFFFFFFFF so it counts toward the same failure
            // and recovery limits as a bad status.
            try { r = FT_GetBitMode(handle, ref pin); }
            catch (Exception e) { LogError("FT_GetBitMode exception: " + e.Message); r = 0xFFFFFFFF; }

            if (r != FT_OK)
            {
                consecutiveFailures++;
                // Keeps logs short: failures 1–3 and failure 10 are logged, and failures 4–9 are
                // not.
                if (consecutiveFailures <= 3 || consecutiveFailures == RecoveryThresholdFailures)
                    LogWarn("FT_GetBitMode status=" + r + " (" + consecutiveFailures + " in a row)");
                // consecutiveFailures is not reset when a reopen fails. Each later failed read
                // therefore starts another recovery, each with a 500 ms pause, until the attempt
                // limit is reached.
                if (consecutiveFailures >= RecoveryThresholdFailures)
                {
                    recoveryAttempts++;
                    LogWarn("attempting recovery " + recoveryAttempts + "/" + MaxRecoveryAttempts);
                    try { FT_Close(handle); } catch { }
                    Thread.Sleep(500);
                    uint reopenStatus = OpenAndConfigure(out IntPtr newHandle);
                    if (reopenStatus == FT_OK)
                    {
                        handle = newHandle;
                        LogInfo("device reopened");
                        consecutiveFailures = 0;
                        firstEmit = true;
                    }
                    else
                    {
                        LogError("reopen failed status=" + reopenStatus);
                    }

                    // recoveryAttempts is reset only by a successful read. So if the twentieth
                    // reopen succeeds, the program still returns 4 here before it reads again.
                    if (recoveryAttempts >= MaxRecoveryAttempts)
                    {
                        LogError("giving up after " + MaxRecoveryAttempts + " recovery attempts");
                        return 4;
                    }
                }
            }
            else
            {
                consecutiveFailures = 0;
                recoveryAttempts = 0;
                // firstEmit is true before the first read and after each reopen, so the first
                // successful read always emits a line even when the byte equals lastByte;
                // emitAlways bypasses the change test entirely.
                if (firstEmit || pin != lastByte || emitAlways)
                {
                    // Milliseconds since the Unix epoch.
                    long tsMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                    // pin is a byte, so j1 is printed as a decimal from 0 to 255, and j2 is always
                    // 0. Flush pushes each line straight to the consumer.
                    Console.WriteLine("{\"j1\":" + pin + ",\"j2\":0,\"ts\":" + tsMs + "}");
                    Console.Out.Flush();
                    lastByte = pin;
                    firstEmit = false;
                }
            }

            // With the default interval of 0, the loop yields and polls again at once.
            Sleep(intervalMs);
        }

        try { FT_Close(handle); } catch { }
        LogInfo("closed");
        return 0;
    }

    /// <summary>
    /// Opens device index 0 and sets it up. Failed purge, timeout and latency calls are ignored,
    /// and a failed baud-rate call only logs a warning. A failed FT_SetBitMode closes the handle,
    /// sets it to IntPtr.Zero and returns its status. FT_OK means the handle is open and in async
    /// bit-bang mode.
    /// </summary>
    static uint OpenAndConfigure(out IntPtr handle)
    {
        handle = IntPtr.Zero;

        uint numDevs = 0;
        uint st;
        // A missing DLL is reported as FT_DEVICE_NOT_FOUND, and any other exception as 0xFFFFFFFF.
        try { st = FT_CreateDeviceInfoList(ref numDevs); }
        catch (DllNotFoundException)
        {
            LogError("ftd2xx.dll not found. FTDI D2XX driver is required.");
            return FT_DEVICE_NOT_FOUND;
        }
        catch (Exception e)
        {
            LogError("FT_CreateDeviceInfoList exception: " + e.Message);
            return 0xFFFFFFFF;
        }
        if (st != FT_OK)
        {
            LogWarn("FT_CreateDeviceInfoList status=" + st);
            return st;
        }
        if (numDevs == 0)
        {
            LogError("no FTDI device found");
            return FT_DEVICE_NOT_FOUND;
        }

        // Always opens the first enumerated device, even when numDevs is greater than 1.
        st = FT_Open(0, ref handle);
        if (st != FT_OK)
        {
            LogError("FT_Open status=" + st);
            return st;
        }

        // Purge stale buffers. Even if this fails, continue.
        try { FT_Purge(handle, FT_PURGE_RX | FT_PURGE_TX); } catch { }

        // Sets read and write timeouts of 100 ms each and a latency timer of 1 ms. Their return
        // statuses are not checked.
        try { FT_SetTimeouts(handle, 100, 100); } catch { }
        try { FT_SetLatencyTimer(handle, 1); } catch { }

        uint baudStatus = FT_SetBaudRate(handle, 9600);
        if (baudStatus != FT_OK)
        {
            LogWarn("FT_SetBaudRate status=" + baudStatus);
        }

        // Enter Async Bit-Bang Mode with all 8 pins as input.
        // In async bit-bang mode, reading gives the current 8-bit pin state.
        uint bmStatus = FT_SetBitMode(handle, 0x00, BIT_MODE_ASYNC_BB);
        // A mask of 0x00 sets every pin as an input.
        if (bmStatus != FT_OK)
        {
            LogError("FT_SetBitMode status=" + bmStatus);
            try { FT_Close(handle); } catch { }
            handle = IntPtr.Zero;
            return bmStatus;
        }

        LogInfo("opened FT245R (async bit-bang, all pins input, numDevs=" + numDevs + ")");
        return FT_OK;
    }

    /// <summary>
    /// Matches "STOP" after trimming and ignoring case, so " stop " also works. EOF or an exception
    /// ends the thread without setting stop, so polling continues.
    /// </summary>
    static void WatchStdin()
    {
        try
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Equals("STOP", StringComparison.OrdinalIgnoreCase))
                {
                    stop = true;
                    return;
                }
            }
        }
        catch { }
    }

    static void Sleep(int ms)
    {
        if (ms > 0) Thread.Sleep(ms);
        else Thread.Yield();
    }

    static void LogInfo(string msg) => WriteStderr("info", msg);
    static void LogWarn(string msg) => WriteStderr("warn", msg);
    static void LogError(string msg) => WriteStderr("error", msg);

    /// <summary>
    /// Only msg is escaped. level comes from the three fixed callers above.
    /// </summary>
    static void WriteStderr(string level, string msg)
    {
        Console.Error.WriteLine("{\"level\":\"" + level + "\",\"msg\":\"" + EscapeJson(msg) + "\"}");
    }

    static string EscapeJson(string s)
    {
        if (s == null) return "";
        // Backslashes are doubled first so the backslashes added before quotes are not doubled
        // again. CR and LF become spaces so each entry stays on one line. For example, a"b\c
        // becomes a\"b\\c.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Each ftd2xx.dll import uses StdCall and returns a D2XX status code, where 0 is FT_OK.
    /// </summary>
    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_CreateDeviceInfoList(ref uint numDevs);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_Open(int deviceIndex, ref IntPtr handle);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_Close(IntPtr handle);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_SetBaudRate(IntPtr handle, uint baudRate);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_SetBitMode(IntPtr handle, byte mask, byte mode);

    /// <summary>
    /// Fills pinState with the current pin levels. The polling loop reports this value.
    /// </summary>
    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_GetBitMode(IntPtr handle, ref byte pinState);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_SetTimeouts(IntPtr handle, uint readTimeout, uint writeTimeout);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_Purge(IntPtr handle, uint mask);

    [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
    static extern uint FT_SetLatencyTimer(IntPtr handle, byte latency);
}
