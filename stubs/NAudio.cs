// Stand-in for NAudio's MIDI classes: only the members MidiProcessor calls. Devices are files in $MIDI_DEVICE_DIR.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NAudio
{
    public enum MmResult { NoError = 0, AlreadyAllocated = 4 }

    public class MmException : Exception
    {
        public MmException(MmResult result, string function)
            : base(function + " returned " + result)
        {
            Result = result;
        }

        public MmResult Result { get; }
    }
}

namespace NAudio.Dsp.Generator
{
    public class Oscillator { }
}

namespace NAudio.Midi
{
    public enum Manufacturers { Microsoft = 1 }

    public class MidiInCapabilities
    {
        internal MidiInCapabilities(int productId, string productName)
        {
            ProductId = productId;
            ProductName = productName;
        }

        public int ProductId { get; }
        public string ProductName { get; }
        /// <summary>
        /// This stub always reports Microsoft, whereas NAudio reports the manufacturer that the
        /// driver gives.
        /// </summary>
        public Manufacturers Manufacturer { get { return Manufacturers.Microsoft; } }
    }

    public class MidiOutCapabilities
    {
        internal MidiOutCapabilities(int productId, string productName)
        {
            ProductId = productId;
            ProductName = productName;
        }

        public int ProductId { get; }
        public string ProductName { get; }
        public Manufacturers Manufacturer { get { return Manufacturers.Microsoft; } }
    }

    // Device files (*.in, *.out) in $MIDI_DEVICE_DIR. An open device holds a lock file beside its file
    // (NAME.out.lock), so that it is held by one program at a time, as a MIDI port is.
    internal static class MidiDevices
    {
        public static string[] List(string extension)
        {
            string dir = Environment.GetEnvironmentVariable("MIDI_DEVICE_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return new string[0];
            }
            return Directory.GetFiles(dir, "*" + extension)
                .Where(f => f.EndsWith(extension, StringComparison.Ordinal))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .ToArray();
        }

        public static string DevicePath(string extension, int deviceNo)
        {
            string[] devices = List(extension);
            if (deviceNo < 0 || deviceNo >= devices.Length)
            {
                // This stub throws ArgumentOutOfRangeException for a device number out of range,
                // whereas NAudio reports a bad device id through an MmException.
                throw new ArgumentOutOfRangeException("deviceNo");
            }
            return devices[deviceNo];
        }

        public static void Acquire(string path, string function)
        {
            try
            {
                // The lock file outlives a program that ends without Close, and the device stays
                // taken until the file is deleted.
                new FileStream(path + ".lock", FileMode.CreateNew).Dispose();
            }
            catch (IOException)
            {
                throw new MmException(MmResult.AlreadyAllocated, function);
            }
        }

        public static void Release(string path)
        {
            File.Delete(path + ".lock");
        }
    }

    public class MidiInMessageEventArgs : EventArgs
    {
        public MidiInMessageEventArgs(int rawMessage, int timestamp)
        {
            RawMessage = rawMessage;
            Timestamp = timestamp;
        }

        public int RawMessage { get; }
        public int Timestamp { get; }
    }

    public class MidiIn : IDisposable
    {
        private readonly object sync = new object();
        private string path;
        private volatile object run;
        private Thread thread;

        public MidiIn(int deviceNo)
        {
            string p = MidiDevices.DevicePath(".in", deviceNo);
            MidiDevices.Acquire(p, "midiInOpen");
            path = p;
        }

        public static int NumberOfDevices { get { return MidiDevices.List(".in").Length; } }

        public static MidiInCapabilities DeviceInfo(int midiInDeviceNumber)
        {
            string p = MidiDevices.DevicePath(".in", midiInDeviceNumber);
            // The name is the device file's name without its extension, and the id is the device
            // number plus one, whereas NAudio takes both from the driver.
            return new MidiInCapabilities(midiInDeviceNumber + 1, Path.GetFileNameWithoutExtension(p));
        }

        public event EventHandler<MidiInMessageEventArgs> MessageReceived;

        // Only lines appended to the device file after Start count.
        public void Start()
        {
            lock (sync)
            {
                if (run != null || path == null)
                {
                    return;
                }
                long start = File.Exists(path) ? new FileInfo(path).Length : 0;
                object token = new object();
                run = token;
                thread = new Thread(() => Listen(token, start));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread t;
            lock (sync)
            {
                run = null;
                t = thread;
                thread = null;
            }
            if (t != null && t != Thread.CurrentThread)
            {
                t.Join();
            }
        }

        public void Close()
        {
            Stop();
            lock (sync)
            {
                if (path != null)
                {
                    MidiDevices.Release(path);
                    path = null;
                }
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void Listen(object token, long position)
        {
            string file = path;
            Stopwatch clock = Stopwatch.StartNew();
            string pending = "";
            while (run == token)
            {
                try
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long length = fs.Length;
                        if (length < position)
                        {
                            position = length;
                        }
                        if (length > position)
                        {
                            fs.Seek(position, SeekOrigin.Begin);
                            byte[] buffer = new byte[length - position];
                            int n = fs.Read(buffer, 0, buffer.Length);
                            position += n;
                            pending += Encoding.ASCII.GetString(buffer, 0, n);
                        }
                    }
                }
                catch (IOException)
                {
                }
                int end;
                while ((end = pending.IndexOf('\n')) >= 0 && run == token)
                {
                    string line = pending.Substring(0, end);
                    pending = pending.Substring(end + 1);
                    int raw;
                    if (TryParse(line, out raw))
                    {
                        MessageReceived?.Invoke(this, new MidiInMessageEventArgs(raw, (int)clock.ElapsedMilliseconds));
                    }
                }
                Thread.Sleep(2);
            }
        }

        // "90 3C 64" packs as status | data1 << 8 | data2 << 16; blank or malformed lines are skipped.
        private static bool TryParse(string line, out int raw)
        {
            raw = 0;
            string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }
            // Only the first three bytes of a line count here, so no system-exclusive message
            // reaches MessageReceived; NAudio has a separate SysexMessageReceived event for those.
            for (int i = 0; i < parts.Length && i < 3; i++)
            {
                byte b;
                if (!byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                {
                    return false;
                }
                raw |= b << (8 * i);
            }
            return true;
        }
    }

    public class MidiOut : IDisposable
    {
        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private string path;

        public MidiOut(int deviceNo)
        {
            string p = MidiDevices.DevicePath(".out", deviceNo);
            MidiDevices.Acquire(p, "midiOutOpen");
            path = p;
        }

        public static int NumberOfDevices { get { return MidiDevices.List(".out").Length; } }

        public static MidiOutCapabilities DeviceInfo(int midiOutDeviceNumber)
        {
            string p = MidiDevices.DevicePath(".out", midiOutDeviceNumber);
            return new MidiOutCapabilities(midiOutDeviceNumber + 1, Path.GetFileNameWithoutExtension(p));
        }

        public void Send(int status, int data1, int data2)
        {
            status &= 0xFF;
            // Each message becomes a text line here instead of going to a driver, with as many
            // bytes as the status calls for. From 0xF8 up a message takes one byte, 0xC_ and 0xD_
            // take two (so C0 05 writes "C0 05"), and all others take three.
            int count = status >= 0xF8 ? 1 : (status & 0xE0) == 0xC0 ? 2 : 3;
            byte[] bytes = { (byte)status, (byte)data1, (byte)data2 };
            Write(bytes, count);
        }

        public void SendLongMessage(byte[] data)
        {
            Write(data, data.Length);
        }

        public void Close()
        {
            lock (sync)
            {
                if (path != null)
                {
                    MidiDevices.Release(path);
                    path = null;
                }
            }
        }

        public void Dispose()
        {
            Close();
        }

        // One line per message: milliseconds since open, then the bytes in hex, e.g. "1523 90 3C 64".
        private void Write(byte[] bytes, int count)
        {
            lock (sync)
            {
                if (path == null)
                {
                    return;
                }
                StringBuilder line = new StringBuilder();
                line.Append(clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < count; i++)
                {
                    line.Append(' ').Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                line.Append('\n');
                // Shared for reading and writing, so that a reader of the file (a test, say) and this
                // device do not lock each other out.
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] text = Encoding.ASCII.GetBytes(line.ToString());
                    fs.Write(text, 0, text.Length);
                }
            }
        }
    }
}
