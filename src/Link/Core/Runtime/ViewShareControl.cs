namespace Link.Core.Runtime;

/// <summary>Where the phone viewer stands.</summary>
public enum ViewShareState
{
    Idle = 0,
    Waiting,
    Connecting,
    Streaming,
}

/// <summary>The phone viewer as the runtime last wrote it; Width and Height are the streamed picture's.</summary>
public sealed record ViewShareStatus(ViewShareState State, string? PhoneIp, uint Width, uint Height);

/// <summary>Grants or withholds phone viewing and reads the viewer's state through the runtime's shared block.
/// Layout (little-endian): 0 allow (written by the hub), 16 magic 'VSHR', 20 state, 24 width, 28 height,
/// 32 phone address (UTF-16, 64 chars).</summary>
public sealed class ViewShareControl : IDisposable
{
    const uint Magic = 0x52485356; // "VSHR"
    readonly SharedMemoryView _block;

    public ViewShareControl(string name) => _block = new SharedMemoryView(name);

    /// <summary>Writes the permission and reads the state; null when no runtime answers.</summary>
    public ViewShareStatus? Poll(bool allow)
    {
        if (!_block.TryOpen(Magic, 16)) return null;
        var v = _block.View;
        v.Write(0, allow ? 1u : 0u);
        var ip = _block.ReadString(32, 64);
        return new ViewShareStatus((ViewShareState)v.ReadUInt32(20), ip.Length > 0 ? ip : null, v.ReadUInt32(24), v.ReadUInt32(28));
    }

    public void Dispose() => _block.Dispose();
}
