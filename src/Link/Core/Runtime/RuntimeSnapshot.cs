using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Link.Core.Runtime;

/// <summary>The OpenXR runtimes on this PC at one moment: every registered one, the active one (what the
/// OpenXR loader would load for an app started from this environment), the one the hub replaced when it last
/// switched, and the brand's own runtime.</summary>
[SupportedOSPlatform("windows")]
public sealed record RuntimeSnapshot(
    string? ActiveManifestPath, string? PreviousActiveManifestPath,
    IReadOnlyList<OpenXrRuntime> Runtimes, OpenXrRuntime? Viture)
{
    internal const string KhronosKey = @"SOFTWARE\Khronos\OpenXR\1";
    /// <summary>The OpenXR loader's own override of the active runtime; it wins over the registry on every
    /// system, so an app started from here would load this runtime.</summary>
    internal const string LoaderOverride = "XR_RUNTIME_JSON";

    public bool VitureIsActive => Viture?.IsActive == true;

    /// <summary>Reads the registration and every manifest it names. A registration that can't be read
    /// counts as no runtime registered.</summary>
    public static RuntimeSnapshot Detect()
    {
        var (_, registered, available) = ReadRegistration();
        var overridden = Environment.GetEnvironmentVariable(LoaderOverride) is { Length: > 0 } o ? o : null;
        var active = overridden ?? registered;
        var runtimes = available.Append(registered).Append(overridden).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => OpenXrRuntime.Read(p, Same(p, active),
                available.Contains(p, StringComparer.OrdinalIgnoreCase) || Same(p, registered)))
            .ToList();
        // Where the brand runtime is registered more than once, the active one, else one whose
        // manifest is still there, is the one the hub works with.
        var brand = runtimes.Where(r => r.Vendor == RuntimeVendor.Dorvivia)
            .OrderByDescending(r => r.IsActive).ThenByDescending(r => r.ManifestExists).FirstOrDefault();
        return new RuntimeSnapshot(active, RuntimeSwitcher.Previous, runtimes, brand);
    }

    internal static bool Same(string? a, string? b)
    {
        if (a is null || b is null) return false;
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>HKLM\SOFTWARE\Khronos\OpenXR\1: ActiveRuntime, and AvailableRuntimes whose value names are
    /// manifest paths (DWORD 0 = enabled, 1 = disabled). Readable is false when the registry can't be read
    /// at all; a missing key is readable and empty.</summary>
    internal static (bool Readable, string? Active, IReadOnlyList<string> Available) ReadRegistration()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KhronosKey, false);
            if (key is null) return (true, null, Array.Empty<string>());
            using var list = key.OpenSubKey("AvailableRuntimes", false);
            var available = list?.GetValueNames().Where(n => n.Length > 0 && list.GetValue(n) is int v && v == 0).ToList()
                            ?? new List<string>();
            return (true, key.GetValue("ActiveRuntime") as string is { Length: > 0 } a ? a : null, available);
        }
        catch { return (false, null, Array.Empty<string>()); }
    }
}
