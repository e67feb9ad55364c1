using System.Globalization;

namespace Link.Core.Runtime;

/// <summary>Which camera the runtime mixes into a recording.</summary>
public enum RecordingCamera
{
    None = 0,
    /// <summary>The camera is being opened.</summary>
    Opening,
    /// <summary>The glasses' own camera.</summary>
    GlassesAvf,
    /// <summary>A capture card standing in as the camera.</summary>
    CaptureCard,
}

/// <summary>One camera frame size. Its text form ("1920x1080") is the id the UI sends back.</summary>
public sealed record CameraMode(uint Width, uint Height)
{
    public override string ToString() => $"{Width}x{Height}";

    public static CameraMode? Parse(string text)
    {
        var parts = text.Split('x');
        return parts.Length == 2 && uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            && uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var h) && w > 0 && h > 0
            ? new CameraMode(w, h) : null;
    }
}

/// <summary>The recorder's state as the runtime last wrote it. <see cref="Error"/> is "" when there is none.</summary>
public sealed record RecordingStatus(bool Recording, long Frames, string Path, string Error, RecordingCamera Camera,
    CameraMode[]? CameraModes, CameraMode? CameraFrame);

/// <summary>Drives the runtime's recorder through its shared block.
/// Layout (little-endian): the hub writes 0 command sequence, 4 command (1 start, 2 stop), 8 flags (1 microphone,
/// 2 camera, 4 PC sound), 12 preview wanted, 16/20 requested camera width/height (0 = the camera's own);
/// the runtime writes 32 magic 'RECC', 36 last command sequence handled, 40 accepted, 44 recording, 48 frames
/// (uint64), 56 camera, 60 capabilities (1 preview supported, 2 PC sound optional), 64/68 current camera frame,
/// 72 mode count, 76 up to 32 modes (width, height), 332 path (UTF-16, 260 chars), 852 error (UTF-16, 256 chars).</summary>
public sealed class RecordingControl : IDisposable
{
    const uint Magic = 0x43434552; // "RECC"
    const int MaxModes = 32;
    readonly SharedMemoryView _block;
    uint _seq;

    public RecordingControl(string name) => _block = new SharedMemoryView(name);

    public bool PreviewSupported { get; private set; }
    public bool PcSoundOptional { get; private set; }

    /// <summary>Tells the runtime whether a preview is wanted and in which camera mode, and reads its state;
    /// null when no runtime answers.</summary>
    public RecordingStatus? Poll(bool preview, CameraMode? requested)
    {
        if (!_block.TryOpen(Magic, 32)) return null;
        var v = _block.View;
        v.Write(12, preview ? 1u : 0u);
        v.Write(16, requested?.Width ?? 0);
        v.Write(20, requested?.Height ?? 0);
        var caps = v.ReadUInt32(60);
        PreviewSupported = (caps & 1) != 0;
        PcSoundOptional = (caps & 2) != 0;
        var count = (int)Math.Min(v.ReadUInt32(72), MaxModes);
        var modes = new CameraMode[count];
        for (var i = 0; i < count; i++) modes[i] = new CameraMode(v.ReadUInt32(76 + i * 8), v.ReadUInt32(80 + i * 8));
        var fw = v.ReadUInt32(64);
        return new RecordingStatus(v.ReadUInt32(44) != 0, (long)v.ReadUInt64(48), _block.ReadString(332, 260),
            _block.ReadString(852, 256), (RecordingCamera)v.ReadUInt32(56), modes,
            fw > 0 ? new CameraMode(fw, v.ReadUInt32(68)) : null);
    }

    /// <summary>Asks for a recording; true once the runtime has taken the command (it answers within a second).</summary>
    public bool Start(bool microphone, bool camera, bool pcSound)
        => Send(1, (microphone ? 1u : 0) | (camera ? 2u : 0) | (pcSound ? 4u : 0));

    public bool Stop() => Send(2, 0);

    bool Send(uint command, uint flags)
    {
        if (!_block.TryOpen(Magic, 32)) return false;
        var v = _block.View;
        var seq = ++_seq == 0 ? ++_seq : _seq;
        v.Write(4, command);
        v.Write(8, flags);
        v.Write(0, seq);
        for (var until = Environment.TickCount64 + 1000; Environment.TickCount64 < until; Thread.Sleep(20))
            if (v.ReadUInt32(36) == seq) return v.ReadUInt32(40) != 0;
        return false;
    }

    public void Dispose() => _block.Dispose();
}

/// <summary>The runtime's recorder errors in the user's words.</summary>
public static class RecordingErrorText
{
    /// <summary>A localized sentence for a recorder error; an unknown one is shown as the runtime wrote it.</summary>
    public static string Describe(string error)
    {
        var key = error.Contains("encoder stopped answering", StringComparison.OrdinalIgnoreCase) ? "recording.error.encoder"
            : error.Contains("camera", StringComparison.OrdinalIgnoreCase) ? "recording.error.camera"
            : error.Contains("disk", StringComparison.OrdinalIgnoreCase) || error.Contains("space", StringComparison.OrdinalIgnoreCase) ? "recording.error.disk"
            : null;
        return key is null ? Localization.L.F("recording.error.other", error) : Localization.L.T(key);
    }

    /// <summary>A fatal error ended the recording; the others were survived (e.g. a camera that dropped out).</summary>
    public static bool IsFatal(string error)
        => error.Length > 0 && !error.Contains("camera", StringComparison.OrdinalIgnoreCase);
}
