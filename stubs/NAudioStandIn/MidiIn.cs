// Stand-in for NAudio.Midi's MidiIn (winmm.dll MIDI input) on non-Windows builds.
// Its devices are Linux raw MIDI device files (/dev/snd/midiC*D*), or every file in the folder that
// ZALLALIA_MIDI_DIR names, so a named pipe (mkfifo) there can play a controller. The file is read
// without blocking on a background thread; its byte stream is split into channel messages.
using System.Runtime.InteropServices;
namespace NAudio.Midi;

public class MidiInCapabilities
{
    internal MidiInCapabilities(string path) { Manufacturer = Path.GetDirectoryName(path) ?? ""; ProductName = Path.GetFileName(path); }
    public string Manufacturer { get; }
    public int ProductId => 0;
    public string ProductName { get; }
}

public class MidiInMessageEventArgs(int rawMessage) : EventArgs
{
    public int RawMessage { get; } = rawMessage;
}

public class MidiIn : IDisposable
{
    private static string[] Paths()
    {
        var dir = Environment.GetEnvironmentVariable("ZALLALIA_MIDI_DIR");
        var files = string.IsNullOrEmpty(dir) ? Directory.Exists("/dev/snd") ? Directory.GetFiles("/dev/snd", "midiC*D*") : [] : Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }
    public static int NumberOfDevices => Paths().Length;
    public static MidiInCapabilities DeviceInfo(int index) => new(Paths()[index]);

    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);
    private const int ReadOnlyNonBlocking = 0x800, TryAgain = 11;

    private int fd;
    private volatile bool running;
    private Thread? reader;
    private int status, dataBytes, data1;
    public event EventHandler<MidiInMessageEventArgs>? MessageReceived;
    public event EventHandler<MidiInMessageEventArgs>? ErrorReceived;

    /// <summary>
    /// Opens the device file without blocking, so a named pipe without a writer opens at once.
    /// </summary>
    public MidiIn(int index)
    {
        var path = Paths()[index];
        fd = open(path, ReadOnlyNonBlocking);
        if (fd < 0) throw new IOException($"Cannot open MIDI device {path} (errno {Marshal.GetLastWin32Error()})");
    }

    public void Start()
    {
        if (running) return;
        running = true;
        reader = new Thread(Read) { IsBackground = true, Name = "MIDI in" };
        reader.Start();
    }

    /// <summary>
    /// The reader never blocks for long, so waiting for it to end is short.
    /// </summary>
    public void Stop()
    {
        running = false;
        if (reader is not null && reader != Thread.CurrentThread) reader.Join();
        reader = null;
    }

    public void Dispose()
    {
        Stop();
        if (fd >= 0) close(fd);
        fd = -1;
    }

    /// <summary>
    /// Nothing to read (no data, or a pipe with no writer) waits 5 ms; any other failure raises
    /// ErrorReceived and ends reading.
    /// </summary>
    private void Read()
    {
        var buffer = new byte[256];
        while (running)
        {
            var n = (int)read(fd, buffer, buffer.Length);
            if (n < 0 && Marshal.GetLastWin32Error() != TryAgain) { running = false; ErrorReceived?.Invoke(this, new(0)); return; }
            if (n <= 0) { Thread.Sleep(5); continue; }
            for (var i = 0; i < n && running; i++) Parse(buffer[i]);
        }
    }

    /// <summary>
    /// Channel messages with running status. Real-time bytes may come between any bytes and are
    /// skipped; other system bytes (SysEx, song position, ...) end running status, and their data
    /// bytes are dropped.
    /// </summary>
    private void Parse(byte b)
    {
        if (b >= 0xF8) return;
        if (b >= 0xF0) { status = 0; return; }
        if (b >= 0x80) { status = b; dataBytes = 0; return; }
        if (status == 0) return;
        var size = (status & 0xE0) == 0xC0 ? 1 : 2;
        if (++dataBytes == 1) data1 = b;
        if (dataBytes < size) return;
        dataBytes = 0;
        MessageReceived?.Invoke(this, new(status | data1 << 8 | (size == 2 ? b << 16 : 0)));
    }
}
