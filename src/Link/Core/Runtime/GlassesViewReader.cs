namespace Link.Core.Runtime;

/// <summary>What the glasses-view block holds right now.</summary>
public enum GlassesViewState
{
    /// <summary>No runtime block to read (the zero value: a reader starts here).</summary>
    Unavailable = 0,
    NoImageRetrieved,
    Paused,
    Showing,
}

/// <summary>One picture of the glasses: RGBA rows <see cref="Stride"/> bytes apart.</summary>
public sealed record GlassesViewFrame(int Width, int Height, int Stride, byte[] Pixels);

/// <summary>Reads the picture the runtime shows in the glasses from its shared block.
/// Layout (little-endian uint32 fields): 0 magic 'GLVW', 4 state (0 no picture, 1 paused, 2 showing), 8 frame
/// sequence, 12 eye width, 16 eye height, 20 frame width, 24 frame height, 28 stride, 32 scale the hub asks
/// for (1 = full, 2 = half, 3 = third; written by the hub), pixels from 64.</summary>
public sealed class GlassesViewReader : IDisposable
{
    const uint Magic = 0x57564C47; // "GLVW"
    const int PixelsAt = 64;
    readonly SharedMemoryView _block;
    uint _lastSeq;

    public GlassesViewReader(string name) => _block = new SharedMemoryView(name);

    /// <summary>The picture size the runtime is asked to downscale to.</summary>
    public int Scale { get; set; } = 1;
    public int EyeWidth { get; private set; }
    public int EyeHeight { get; private set; }

    /// <summary>Reads the block; a frame comes out only when it is new since the last poll.</summary>
    public GlassesViewState Poll(out GlassesViewFrame? frame)
    {
        frame = null;
        if (!_block.TryOpen(Magic, 0)) return GlassesViewState.Unavailable;
        var v = _block.View;
        v.Write(32, (uint)Scale);
        EyeWidth = (int)v.ReadUInt32(12);
        EyeHeight = (int)v.ReadUInt32(16);
        var state = v.ReadUInt32(4) switch
        {
            1 => GlassesViewState.Paused,
            2 => GlassesViewState.Showing,
            _ => GlassesViewState.NoImageRetrieved,
        };
        var seq = v.ReadUInt32(8);
        if (state == GlassesViewState.Showing && seq != _lastSeq)
        {
            int w = (int)v.ReadUInt32(20), h = (int)v.ReadUInt32(24), stride = (int)v.ReadUInt32(28);
            if (w > 0 && h > 0 && stride >= w * 4 && PixelsAt + (long)stride * h <= v.Capacity)
            {
                var pixels = new byte[stride * h];
                v.ReadArray(PixelsAt, pixels, 0, pixels.Length);
                frame = new GlassesViewFrame(w, h, stride, pixels);
                _lastSeq = seq;
            }
        }
        return state;
    }

    public void Dispose() => _block.Dispose();
}
