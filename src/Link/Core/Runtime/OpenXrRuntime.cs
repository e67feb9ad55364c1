using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Link.Core.Runtime;

/// <summary>Who made an OpenXR runtime, told from its manifest; sent over RPC by name.</summary>
public enum RuntimeVendor { Other, Dorvivia, SteamVR, WindowsMixedReality, Meta, Varjo, Pico, VirtualDesktop, Monado }

/// <summary>One OpenXR runtime as its manifest JSON and the system's registration describe it.</summary>
public sealed record OpenXrRuntime(
    string ManifestPath, RuntimeVendor Vendor, string DisplayName, string Version,
    bool IsActive, bool IsRegistered, bool ManifestExists, bool ServiceExists)
{
    /// <summary>The program that serves the runtime: the manifest's `runtime.service_path`, else its
    /// library; null when the manifest names neither. <see cref="ServiceExists"/> is about this file.</summary>
    public string? ServicePath { get; init; }

    // Name fragments, matched against the runtime's name and its library's file name.
    static readonly (string Fragment, RuntimeVendor Vendor)[] Makers =
    {
        ("dorvivia", RuntimeVendor.Dorvivia),
        ("steamvr", RuntimeVendor.SteamVR), ("vrclient", RuntimeVendor.SteamVR),
        ("mixedreality", RuntimeVendor.WindowsMixedReality), ("mixed reality", RuntimeVendor.WindowsMixedReality),
        ("oculus", RuntimeVendor.Meta), ("meta", RuntimeVendor.Meta), ("varjo", RuntimeVendor.Varjo),
        ("pico", RuntimeVendor.Pico), ("virtualdesktop", RuntimeVendor.VirtualDesktop),
        ("virtual desktop", RuntimeVendor.VirtualDesktop), ("monado", RuntimeVendor.Monado),
    };

    /// <summary>Reads a runtime's manifest. A missing or unreadable manifest still gives an entry (the
    /// registration points at it), named after the file, with ManifestExists false.</summary>
    public static OpenXrRuntime Read(string manifestPath, bool isActive, bool isRegistered)
    {
        JsonNode? runtime = null;
        var exists = File.Exists(manifestPath);
        try { if (exists) runtime = JsonNode.Parse(File.ReadAllText(manifestPath))?["runtime"]; }
        catch { /* an unparsable manifest reads as one without a runtime section */ }
        var name = Text(runtime?["name"]);
        var library = Resolve(manifestPath, Text(runtime?["library_path"]));
        var service = Resolve(manifestPath, Text(runtime?["service_path"]));
        var probe = (name + " " + Path.GetFileName(library ?? manifestPath)).ToLowerInvariant();
        var vendor = Makers.FirstOrDefault(m => probe.Contains(m.Fragment)).Vendor;
        var version = Text(runtime?["version"]) ?? FileVersion(library) ?? "";
        var program = service ?? library;
        return new OpenXrRuntime(manifestPath, vendor,
            name ?? Path.GetFileNameWithoutExtension(manifestPath), version,
            isActive, isRegistered, exists && runtime is not null, program is not null && File.Exists(program))
        { ServicePath = program };
    }

    static string? Text(JsonNode? n)
    {
        try { return n?.GetValue<string>() is { Length: > 0 } s ? s : null; }
        catch { return null; }
    }

    // The OpenXR loader reads a relative library path as relative to the manifest's folder.
    static string? Resolve(string manifestPath, string? path) =>
        path is null ? null : Path.IsPathRooted(path) ? path
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? "", path));

    static string? FileVersion(string? library)
    {
        try { return library is not null && File.Exists(library) && FileVersionInfo.GetVersionInfo(library).ProductVersion is { Length: > 0 } v ? v : null; }
        catch { return null; }
    }
}
