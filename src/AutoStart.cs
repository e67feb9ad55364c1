using System.Runtime.Versioning;

namespace Link.Backend.Services;

/// <summary>
/// Start-with-Windows, via the HKCU Run key — no admin: each user turns it on for
/// themselves, only writing their own registry. The registered command carries
/// `--tray` so a boot start comes up as the tray icon rather than the window, and
/// `ShellApp` makes it open *this* layout.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DORVIVIA Liquid Hub";
    // the old release name, swept away when this toggles either way
    private const string LegacyValueName = "DORVIVIA Liquid";
    public const string TrayArg = "--tray";

    /// <summary>
    /// The app to run at boot. Set from argv before anything reads the
    /// toggle — an autostart launch is `--tray --app C:\…\layout-game.exe`.
    /// </summary>
    public static string? ShellApp { get; set; }

    /// <summary>The exe to run at boot — the shell this side runs under.</summary>
    public static string ShellExe { get; set; } = Environment.ProcessPath ?? "";

    // `"<exe>" "<app>" --tray` when picked, `"<exe>" --tray` otherwise — the
    // path-stable shape, so a repath only has to rebuild this value.
    private static string Command => ShellApp is null
        ? "\"" + ShellExe + "\" " + TrayArg
        : $"\"{ShellExe}\" \"{ShellApp}\" {TrayArg}";

    /// <summary>Whether this app is registered for this user to start with Windows.</summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                // Opened read-only; any registry failure reads as not enabled rather than throwing
                // into the caller.
                using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false);
                var v = run?.GetValue(ValueName) as string;
                // Only a non-empty string counts as enabled; a missing value, an empty one or a
                // non-string value all read as off.
                return v is { Length: > 0 };
            }
            catch { return false; }
        }
    }

    /// <summary>Register or deregister this app for this user. True if the registry said yes.</summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey makes the Run key if it is absent, so enabling works even when the user
            // has none yet.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, true)!;
            if (enabled) run.SetValue(ValueName, Command);
            else         run.DeleteValue(ValueName, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Re-point the Run key at the current shell path if we already own one.</summary>
    public static void RefreshPathIfEnabled()
    {
        // Sweep the old release's entry as well; if it was enabled, carry the
        // preference onto the new name rather than losing it across the rename.
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (run?.GetValue(LegacyValueName) is string legacy)
            {
                run.DeleteValue(LegacyValueName, false);
                // An empty legacy value is dropped without enabling the new name, matching
                // IsEnabled, which treats an empty string as off.
                if (legacy.Length > 0) run.SetValue(ValueName, Command);
            }
        }
        catch { /* best effort */ }

        // Runs after the legacy sweep so an entry it just carried over is rewritten too; rewriting
        // an enabled entry picks up the current ShellExe and ShellApp paths.
        if (IsEnabled) SetEnabled(true);
    }
}
