using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.WebXr;

namespace Link.Core.Glasses;

/// <summary>The glasses models by USB controller PID. A dictionary of names, not an acceptance gate: glasses
/// it does not know are still shown, just without a model.</summary>
public static class GlassesCatalog
{
    public const int Vid = 0x35CA;

    // Application-mode PIDs and the boot-mode PIDs the same controllers show while their firmware is written.
    static readonly Dictionary<int, GlassesModel> s_models = new()
    {
        [0x1101] = new("DORVIVIA Pro", "Pro", true, null, GlassesTracking.Rotational3, "1.0.0"),
        [0x1104] = new("DORVIVIA Pro 6DoF", "Pro 6DoF", true, null, GlassesTracking.SixDof, "1.0.0", Beta: true),
        [0x1100] = new("DORVIVIA Pro", "Pro", true, null, GlassesTracking.Rotational3, null, BootMode: true),
        [0x1103] = new("DORVIVIA Pro 6DoF", "Pro 6DoF", true, null, GlassesTracking.SixDof, null, Beta: true, BootMode: true),
    };

    /// <summary>The model of a PID, with the boot-mode note in the current language; null for an unknown PID.</summary>
    public static GlassesModel? Lookup(int pid)
        => s_models.TryGetValue(pid, out var m) ? m.BootMode ? m with { Note = L.T("glasses.note.bootMode") } : m : null;

    /// <summary>The glasses' display among the PC's displays, matched the way the devices page matches it: by
    /// name, or a 1200-high panel in 2D or 3D width.</summary>
    public static DisplayInfo? FindDisplay(IEnumerable<DisplayInfo> displays)
        => displays.FirstOrDefault(x => XrAdapter.IsGlassesMonitor(x.FriendlyName)
                                        || (x.Height == 1200 && (x.Width == 1920 || x.Width == 3840)));

    /// <summary>The connected glasses among the USB devices: this vendor, a known controller PID, present, and
    /// the device node itself rather than one of its interfaces (<c>&amp;MI_</c>). Application mode wins over
    /// boot mode when both show.</summary>
    public static UsbDeviceInfo? FindGlasses(IEnumerable<UsbDeviceInfo> devices)
        => devices.Where(d => d.Vid == Vid && d.Present && s_models.ContainsKey(d.Pid)
                              && !d.InstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => s_models[d.Pid].BootMode).FirstOrDefault();
}
