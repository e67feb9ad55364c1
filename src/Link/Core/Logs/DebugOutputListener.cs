using System.IO.MemoryMappedFiles;
using System.Text;

namespace Link.Core.Logs;

/// <summary>
/// Captures Windows debug output (OutputDebugString) the way debuggers do: through the DBWIN_BUFFER section and
/// the DBWIN_BUFFER_READY / DBWIN_DATA_READY events. Only one listener per session can own them, so a second one
/// (DebugView, another hub) makes <see cref="TryStart"/> answer null; so does a system without them.
/// </summary>
public sealed class DebugOutputListener : IDisposable
{
    const int BufferSize = 4096;
    readonly MemoryMappedFile _buffer;
    readonly EventWaitHandle _bufferReady, _dataReady;
    readonly Thread _thread;
    volatile bool _stop;

    /// <summary>(pid, message), raised on the listener's own thread.</summary>
    public event Action<int, string>? Received;

    DebugOutputListener(MemoryMappedFile buffer, EventWaitHandle bufferReady, EventWaitHandle dataReady)
    {
        (_buffer, _bufferReady, _dataReady) = (buffer, bufferReady, dataReady);
        _thread = new Thread(Loop) { IsBackground = true, Name = "debug-output" };
    }

    public static DebugOutputListener? TryStart()
    {
        EventWaitHandle? ready = null, data = null;
        MemoryMappedFile? buffer = null;
        try
        {
            // An event that already exists belongs to a listener that is running.
            ready = new EventWaitHandle(false, EventResetMode.AutoReset, "DBWIN_BUFFER_READY", out bool created);
            if (!created) { ready.Dispose(); return null; }
            data = new EventWaitHandle(false, EventResetMode.AutoReset, "DBWIN_DATA_READY");
            buffer = MemoryMappedFile.CreateOrOpen("DBWIN_BUFFER", BufferSize);
            var l = new DebugOutputListener(buffer, ready, data);
            l._thread.Start();
            ready.Set();
            return l;
        }
        catch (Exception)
        {
            // Named events and sections exist only on Windows; without them there is nothing to capture.
            ready?.Dispose(); data?.Dispose(); buffer?.Dispose();
            return null;
        }
    }

    void Loop()
    {
        using var view = _buffer.CreateViewAccessor(0, BufferSize, MemoryMappedFileAccess.Read);
        var bytes = new byte[BufferSize - 4];
        while (!_stop)
        {
            if (!_dataReady.WaitOne(250)) continue;
            int pid = view.ReadInt32(0);
            view.ReadArray(4, bytes, 0, bytes.Length);
            int len = Array.IndexOf(bytes, (byte)0);
            var text = Encoding.Default.GetString(bytes, 0, len < 0 ? bytes.Length : len);
            _bufferReady.Set();
            try { Received?.Invoke(pid, text); } catch (Exception) { }
        }
    }

    /// <summary>One message can carry several lines; the empty ones are dropped.</summary>
    public static IEnumerable<string> RuntimeLines(string message) =>
        message.Split('\n').Select(l => l.TrimEnd('\r', ' ', '\t')).Where(l => l.Length > 0);

    public void Dispose()
    {
        _stop = true;
        if (Thread.CurrentThread != _thread) _thread.Join(1000);
        _bufferReady.Dispose();
        _dataReady.Dispose();
        _buffer.Dispose();
    }
}
