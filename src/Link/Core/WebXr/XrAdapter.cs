using System.Text;
using System.Text.RegularExpressions;
using Link.Core.Hosts;

namespace Link.Core.WebXr;

/// <summary>Which graphics adapter drives the glasses, from Windows' list of display adapters and the monitors
/// on them (user32 EnumDisplayDevicesW). WebXR renders best on that adapter: a page drawn on another one
/// has every frame copied across. Writes nothing to stdout: the one-shot command lines answer there.</summary>
public static class XrAdapter
{
    /// <summary>One adapter output as Windows lists it, with the monitors attached to it.</summary>
    sealed record Output(string Device, string Adapter, bool Primary, IReadOnlyList<string> Monitors)
    {
        public bool DrivesGlasses => Monitors.Any(IsGlassesMonitor);
    }

    const int AttachedToDesktop = 0x1, Primary = 0x4, MirroringDriver = 0x8;

    /// <summary>The glasses' adapter, whether it is an integrated GPU (null: not known), and every adapter.</summary>
    public static (string? Gpu, bool? Integrated, IReadOnlyList<string> Adapters) Summary()
    {
        var outputs = Outputs();
        var gpu = ChooseFrom(outputs);
        return (gpu, gpu is null ? null : IsIntegrated(gpu), Adapters(outputs));
    }

    /// <summary>The adapter the shell should start its XR and browser process on: the glasses' adapter
    /// when there is more than one to choose from. Null means no preference.</summary>
    public static string? ChooseForLaunch()
    {
        var outputs = Outputs();
        return Adapters(outputs).Count > 1 ? ChooseFrom(outputs) : null;
    }

    /// <summary>Every adapter output and its monitors, for a person reading a diagnosis.</summary>
    public static string Describe()
    {
        var outputs = Outputs();
        if (outputs.Count == 0) return "No display adapters found.";
        var text = new StringBuilder();
        foreach (var o in outputs)
        {
            var kind = IsIntegrated(o.Adapter) switch { true => "integrated", false => "discrete", null => "unknown kind" };
            text.AppendLine($"{o.Device}  {o.Adapter}  ({kind}{(o.Primary ? ", primary" : "")})");
            foreach (var m in o.Monitors)
                text.AppendLine($"    {m}{(IsGlassesMonitor(m) ? "  [glasses]" : "")}");
        }
        text.Append("XR adapter: " + (ChooseFrom(outputs) ?? "none (no glasses display)"));
        return text.ToString();
    }

    static string? ChooseFrom(IReadOnlyList<Output> outputs) => outputs.FirstOrDefault(o => o.DrivesGlasses)?.Adapter;

    static IReadOnlyList<string> Adapters(IReadOnlyList<Output> outputs) =>
        outputs.Select(o => o.Adapter).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The glasses show up as a monitor carrying the brand's name.</summary>
    internal static bool IsGlassesMonitor(string name) =>
        name.Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase);

    /// <summary>Integrated GPUs by their marketing names: Intel's (but the Arc A-series cards), AMD's
    /// "Radeon Graphics" and "Radeon 780M"-style parts, Qualcomm's Adreno. NVIDIA is always discrete.</summary>
    internal static bool? IsIntegrated(string adapter)
    {
        if (adapter.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return false;
        if (adapter.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return !Regex.IsMatch(adapter, @"Arc(\(TM\))?\s+A\d", RegexOptions.IgnoreCase);
        if (adapter.Contains("Adreno", StringComparison.OrdinalIgnoreCase) || adapter.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase)) return true;
        if (adapter.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(adapter, @"Radeon(\(TM\))?\s+(\d{3,4}M\b|Vega\s+\d+\s+Graphics|Graphics\s*$)", RegexOptions.IgnoreCase);
        return null;
    }

    /// <summary>Windows' adapter outputs and their active monitors; mirroring drivers are left out. No
    /// answer from user32 reads as no adapters.</summary>
    static IReadOnlyList<Output> Outputs()
    {
        var outputs = new List<Output>();
        try
        {
            for (uint i = 0; LocalWindowsHost.DisplayDevice(null, i, out var adapter); i++)
            {
                if ((adapter.StateFlags & MirroringDriver) != 0) continue;
                var monitors = new List<string>();
                for (uint j = 0; LocalWindowsHost.DisplayDevice(adapter.DeviceName, j, out var monitor); j++)
                    if ((monitor.StateFlags & AttachedToDesktop) != 0) monitors.Add(monitor.DeviceString);
                outputs.Add(new Output(adapter.DeviceName, adapter.DeviceString, (adapter.StateFlags & Primary) != 0, monitors));
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return outputs;
    }
}
