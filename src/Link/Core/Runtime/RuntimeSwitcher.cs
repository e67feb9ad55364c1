using System.Diagnostics;
using System.Runtime.Versioning;
using Link.Core.Localization;
using Link.Core.Logs;
using Microsoft.Win32;

namespace Link.Core.Runtime;

/// <summary>Makes a runtime the system's active OpenXR runtime, and puts back the one it replaced.
/// HKLM\SOFTWARE\Khronos\OpenXR\1\ActiveRuntime takes an administrator, so the write is done by an elevated
/// copy of this program (`--switch-runtime &lt;manifest&gt;`, see <see cref="Execute"/>); the hub itself only
/// remembers what was active before, in the hub's data folder.</summary>
[SupportedOSPlatform("windows")]
public static class RuntimeSwitcher
{
    const string Marker = "--switch-runtime";
    const int ErrorCancelled = 1223; // ERROR_CANCELLED: the user said no to the elevation prompt

    static string PreviousFile => Path.Combine(LinkPaths.LinkDataDir, "previous-runtime.txt");

    /// <summary>The manifest that was active before the hub's last switch, while it hasn't been restored.</summary>
    internal static string? Previous
    {
        get
        {
            try { return File.Exists(PreviousFile) && File.ReadAllText(PreviousFile).Trim() is { Length: > 0 } p ? p : null; }
            catch { return null; }
        }
    }

    public static async Task<(bool Ok, string Message)> SetActiveAsync(string manifestPath, CancellationToken ct)
    {
        var (ok, message, replaced) = await SwitchAsync(manifestPath, ct).ConfigureAwait(false);
        // Only the first switch away from a foreign runtime is remembered, so switching twice still
        // restores what the user had.
        if (ok && replaced is not null && Previous is null && !RuntimeSnapshot.Same(replaced, manifestPath))
            TryWrite(replaced);
        return (ok, message);
    }

    public static async Task<(bool Ok, string Message)> RestoreAsync(CancellationToken ct)
    {
        if (Previous is not { } previous) return (false, L.T("runtime.switch.noPrevious"));
        var (ok, message, _) = await SwitchAsync(previous, ct).ConfigureAwait(false);
        if (ok) TryWrite(null);
        return (ok, message);
    }

    static async Task<(bool Ok, string Message, string? Replaced)> SwitchAsync(string manifestPath, CancellationToken ct)
    {
        var target = OpenXrRuntime.Read(manifestPath, false, false);
        if (!target.ManifestExists) return (false, L.F("runtime.switch.badManifest", manifestPath), null);
        var (readable, active, _) = RuntimeSnapshot.ReadRegistration();
        if (!readable) return (false, L.T("runtime.switch.noRegistry"), null);
        if (RuntimeSnapshot.Same(active, manifestPath)) return (true, L.F("runtime.switch.already", target.DisplayName), active);
        try
        {
            using var child = Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "", $"{Marker} \"{manifestPath}\"")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            }) ?? throw new InvalidOperationException("no process");
            await child.WaitForExitAsync(ct).ConfigureAwait(false);
            if (child.ExitCode != 0) return (false, L.F("runtime.switch.failed", "exit code " + child.ExitCode), active);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return (false, L.T("runtime.switch.cancelled"), active);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return (false, L.F("runtime.switch.failed", e.Message), active);
        }
        HubLog.Write("runtime", $"active OpenXR runtime: {active ?? "none"} -> {manifestPath}");
        return (true, L.F("runtime.switch.done", target.DisplayName), active);
    }

    static void TryWrite(string? previous)
    {
        try
        {
            if (previous is null) { File.Delete(PreviousFile); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(PreviousFile)!);
            File.WriteAllText(PreviousFile, previous);
        }
        catch (Exception e) { HubLog.Write("runtime", "remembering the previous runtime failed: " + e.Message); }
    }

    public static bool IsSwitcherInvocation(string[] args) => args.Length == 2 && args[0] == Marker;

    /// <summary>The elevated child: registers the manifest as available and active. Exit code 0 on success.</summary>
    public static int Execute(string[] args)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RuntimeSnapshot.KhronosKey, true);
            using (var list = key.CreateSubKey("AvailableRuntimes", true))
                list.SetValue(args[1], 0, RegistryValueKind.DWord);
            key.SetValue("ActiveRuntime", args[1], RegistryValueKind.String);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("runtime switch failed: " + e.Message);
            return 1;
        }
    }
}
