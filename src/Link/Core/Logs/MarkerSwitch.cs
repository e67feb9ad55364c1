namespace Link.Core.Logs;

/// <summary>A runtime marker switch, shared with the runtime and the debug tool through files in
/// <c>&lt;XrRuntimeDataDir&gt;/switches/</c>: <c>&lt;name&gt;.on</c> present means on,
/// <c>&lt;name&gt;.held</c> present means held on ("Keep marker on"), which wins over any Set.</summary>
public sealed class MarkerSwitch
{
    public static MarkerSwitch RenderLog { get; } = new("RenderLog");
    public static MarkerSwitch PoseDump { get; } = new("PoseDump");

    readonly string _name;
    MarkerSwitch(string name) => _name = name;

    static string Dir => Path.Combine(LinkPaths.XrRuntimeDataDir, "switches");
    string OnFile => Path.Combine(Dir, _name + ".on");
    string HeldFile => Path.Combine(Dir, _name + ".held");

    /// <summary>Read fresh each time: the runtime or the debug tool may flip it at any moment.</summary>
    public bool IsOn => File.Exists(OnFile) || IsHeld;

    public bool IsHeld => File.Exists(HeldFile);

    /// <summary>False when the switch file could not be written. Held: nothing to do, and nothing failed.</summary>
    public bool Set(bool on)
    {
        if (IsHeld) return true;
        try
        {
            if (on)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(OnFile, "");
            }
            else if (File.Exists(OnFile))
                File.Delete(OnFile);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            HubLog.Write("perf", $"switch {_name} not set: {e.Message}");
            return false;
        }
    }
}
