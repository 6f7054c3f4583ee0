// Stand-in for the USB-IO vendor's assembly USB_IO_Family32.dll, not the real one: it holds only
// what usb-io-bridge calls. Its one "device" is a text file whose path is in the environment
// variable USB_IO_PINS and that holds two numbers 0-255, input ports 0 and 1 (for example "5 9").
// No file means no device.
using System;
using System.IO;

namespace USB_IO_Family32
{
    public class ioCtl
    {
        public struct ST_CTL_OUTPUT
        {
            public byte Port;
            public byte Data;
        }

        public struct ST_CTL_INPUT
        {
            public byte[] Data;
        }

        bool open;

        static string PinsPath => Environment.GetEnvironmentVariable("USB_IO_PINS");

        /// <summary>Opens the device when the pins file is there; returns the number of devices found.</summary>
        public int openDevice()
        {
            open = File.Exists(PinsPath);
            return open ? 1 : 0;
        }

        public void closeDevice()
        {
            open = false;
        }

        /// <summary>
        /// Reads input ports 0 and 1 into input.Data; returns 0, or -1 when the device is closed and
        /// -2 when the pins file is gone or unparsable. The stand-in has no output pins.
        /// </summary>
        public int ctlInOut(ref ST_CTL_INPUT input, ST_CTL_OUTPUT[] output, int outputCount)
        {
            if (!open) return -1;
            string[] ports;
            try { ports = File.ReadAllText(PinsPath).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); }
            catch (IOException) { return -2; }
            catch (UnauthorizedAccessException) { return -2; }
            if (ports.Length != 2 || !byte.TryParse(ports[0], out byte port0) || !byte.TryParse(ports[1], out byte port1))
                return -2;
            input.Data = new[] { port0, port1 };
            return 0;
        }
    }
}
