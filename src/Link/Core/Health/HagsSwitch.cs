using System.Diagnostics;
using Link.Core.Logs;
using Microsoft.Win32;

namespace Link.Core.Health;

/// <summary>Hardware-accelerated GPU scheduling (HKLM\…\GraphicsDrivers\HwSchMode: 2 on, 1 off). On NVIDIA it
/// keeps the runtime from taking the glasses into direct mode. Turning it off writes HKLM, so an elevated copy of
/// the program does it (<c>--hags-off</c>); it takes effect after a restart, which a marker remembers until then.</summary>
public static class HagsSwitch
{
    const string Key = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    const string Flag = "--hags-off";
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    static string Marker => Path.Combine(LinkPaths.LinkDataDir, "hags-off.pending");

    /// <summary>HAGS is on and an NVIDIA adapter is installed. Unreadable registry = no.</summary>
    public static bool NvidiaGpuWithHagsOn()
    {
        try
        {
            if (Registry.LocalMachine.OpenSubKey(Key)?.GetValue("HwSchMode") is not int mode || mode != 2) return false;
            using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
            return cls?.GetSubKeyNames().Any(n => cls.OpenSubKey(n)?.GetValue("DriverDesc") is string d
                                                 && d.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) == true;
        }
        catch { return false; }
    }

    /// <summary>Turned off in this Windows session: waiting for the restart that makes it count.</summary>
    public static bool IsSwitchedOff()
    {
        try { return File.Exists(Marker) && DateTime.TryParse(File.ReadAllText(Marker), null, System.Globalization.DateTimeStyles.RoundtripKind, out var boot) && Math.Abs((boot - BootUtc()).TotalMinutes) < 1; }
        catch { return false; }
    }

    static DateTime BootUtc() => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>Runs the elevated child that writes HwSchMode = 1. The error text is for the log and the page.</summary>
    public static async Task<(bool Ok, string Error)> TurnOffAsync(CancellationToken ct)
    {
        try
        {
            // A registry this process can't even read can't be written by its elevated copy either.
            if (Registry.LocalMachine?.OpenSubKey(Key) is null) return (false, "GraphicsDrivers key not found");
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no program path");
            using var p = Process.Start(new ProcessStartInfo(exe, Flag) { UseShellExecute = true, Verb = "runas" })
                          ?? throw new InvalidOperationException("elevation refused");
            await p.WaitForExitAsync(ct);
            if (p.ExitCode != 0) return (false, $"exit code {p.ExitCode}");
            Directory.CreateDirectory(Path.GetDirectoryName(Marker)!);
            File.WriteAllText(Marker, BootUtc().ToString("O"));
            return (true, "");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return (false, e.Message); }
    }

    public static bool IsInvocation(string[] args) => args.Contains(Flag, StringComparer.OrdinalIgnoreCase);

    /// <summary>The elevated entry: writes the value and answers 0, or 1 on failure.</summary>
    public static int Execute()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(Key, writable: true) ?? throw new InvalidOperationException("no key");
            k.SetValue("HwSchMode", 1, RegistryValueKind.DWord);
            HubLog.Write("health", "HwSchMode set to 1");
            return 0;
        }
        catch (Exception e) { HubLog.Write("health", "HwSchMode not set: " + e.Message); return 1; }
    }
}
