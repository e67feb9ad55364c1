using System.Text;

namespace Link.Core.Logs;

/// <summary>Follows a log another process appends to: complete new lines only, a partial last line kept
/// until its newline lands, and a shrunk or replaced file (rotation) read again from its start.</summary>
public sealed class ServiceLogTail
{
    long _offset;
    readonly List<byte> _partial = new();

    public ServiceLogTail(string path) => Path = path;

    public string Path { get; }

    public void SeekTo(long byteOffset)
    {
        _offset = Math.Max(0, byteOffset);
        _partial.Clear();
    }

    public IReadOnlyList<string> ReadNewLines()
    {
        var lines = new List<string>();
        FileStream fs;
        try
        {
            fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return lines;
        }

        using (fs)
        {
            if (fs.Length < _offset) SeekTo(0);
            fs.Seek(_offset, SeekOrigin.Begin);
            var buffer = new byte[64 * 1024];
            int n;
            while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                _offset += n;
                for (int i = 0; i < n; i++)
                {
                    if (buffer[i] != (byte)'\n') { _partial.Add(buffer[i]); continue; }
                    var line = Encoding.UTF8.GetString(_partial.ToArray()).TrimEnd('\r');
                    _partial.Clear();
                    lines.Add(line);
                }
            }
        }
        return lines;
    }
}
