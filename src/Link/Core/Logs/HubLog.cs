using System.Text;

namespace Link.Core.Logs;

/// <summary>The hub's diagnostic log: every line goes to stderr (Program.cs has pointed Console.Out there)
/// and to <see cref="LinkPaths.LinkLog"/>. Logging must never take its caller down, so every failure is
/// swallowed.</summary>
public static class HubLog
{
    static readonly object Gate = new();

    public static void Write(string category, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}";
        lock (Gate)
        {
            try { Console.Out.WriteLine(line); } catch { }
            try
            {
                var path = LinkPaths.LinkLog;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
