using System.IO.MemoryMappedFiles;
using System.Text;

namespace Link.Core.Runtime;

/// <summary>A named shared-memory block the XR runtime creates (a Windows named file mapping). It is opened
/// lazily on use, never in a constructor, so a client can be built while no runtime runs; when the block is
/// absent <see cref="TryOpen"/> answers false and is retried on the next call.</summary>
internal sealed class SharedMemoryView : IDisposable
{
    readonly string _name;
    MemoryMappedFile? _map;
    MemoryMappedViewAccessor? _view;

    public SharedMemoryView(string name) => _name = name;

    public MemoryMappedViewAccessor View => _view!;

    /// <summary>Opens the block if the runtime has made it and it carries <paramref name="magic"/> at
    /// <paramref name="at"/>; false while there is none (a block without its mark is let go, to be reopened).</summary>
    public bool TryOpen(uint magic, long at)
    {
        if (!Open()) return false;
        if (_view!.ReadUInt32(at) == magic) return true;
        Close();
        return false;
    }

    bool Open()
    {
        if (_view is not null) return true;
        try
        {
            _map = MemoryMappedFile.OpenExisting(_name, MemoryMappedFileRights.ReadWrite);
            _view = _map.CreateViewAccessor();
            return true;
        }
        catch (Exception e) when (e is FileNotFoundException or PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            _map?.Dispose();
            _map = null;
            return false;
        }
    }

    /// <summary>Drops the mapping, e.g. after the runtime went away, so the next use reopens it.</summary>
    public void Close()
    {
        _view?.Dispose();
        _map?.Dispose();
        _view = null;
        _map = null;
    }

    public string ReadString(long offset, int chars)
    {
        var buf = new char[chars];
        View.ReadArray(offset, buf, 0, chars);
        var end = Array.IndexOf(buf, '\0');
        return new string(buf, 0, end < 0 ? chars : end);
    }

    public void Dispose() => Close();
}
