using Link.Core.Localization;

namespace Link.Core.Updates;

/// <summary>An install of another component (the runtime) handed to its installer; read back by the next
/// run, or by this one when the installer exits while it still runs.</summary>
public sealed record ComponentPending(string Component, string Version, string InstallerPath, string LogPath,
    DateTime StartedUtc, UpdatePackage Package, Dictionary<string, string> Notes)
{
    public void Save(string dir) => PendingRecord.Save(dir, this);
    public static ComponentPending? Load(string dir) => PendingRecord.Load<ComponentPending>(dir);
    public static void Clear(string dir) => PendingRecord.Clear(dir);

    /// <summary>Applied when the component here is at or past the version; otherwise why not, for the user.
    /// No log at all means the installer never got going (elevation refused).</summary>
    public (bool Applied, string? Reason) Evaluate(string? installed)
        => installed != null && LiquidComponent.Compare(Component, installed, Version) >= 0 ? (true, null)
            : (false, File.Exists(LogPath) ? UpdatePending.UserReason(LogPath) : L.T("lq.update.cancelled"));
}
