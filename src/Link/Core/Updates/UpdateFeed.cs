using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Link.Core.Updates;

/// <summary>
/// Reads manifests from the update feed and fetches their packages. A manifest is JSON:
/// <code>{ "version": "2.4.0", "released": "2025-01-15", "notes": { "en": "…", "zh-CN": "…" },
///   "packages": { "user": { "url": "LiquidHub-2.4.0-setup.exe", "size": 123, "sha256": "…", "from": null } },
///   "requires": { "app": "2.3.0" } }</code>
/// A package is trusted only by its size and SHA-256, never by where it came from.
/// </summary>
public static class UpdateFeed
{
    /// <summary>A manifest is small: a feed that takes longer than this is treated as down.</summary>
    static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);

    public static Task<UpdateManifest> FetchAsync(HttpClient http, UpdateConfig config, CancellationToken ct)
        => FetchAsync(http, config, "app", ct);

    public static async Task<UpdateManifest> FetchAsync(HttpClient http, UpdateConfig config, string component,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ManifestTimeout);
        string text;
        try
        {
            using var response = await http.GetAsync(config.ManifestUrlFor(component), cts.Token);
            response.EnsureSuccessStatusCode();
            text = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"no {component} manifest within {ManifestTimeout.TotalSeconds:0} s");
        }
        return Parse(text, config.Channel, component);
    }

    /// <summary>Reads a manifest; anything missing or of the wrong shape is a <see cref="FormatException"/>.</summary>
    internal static UpdateManifest Parse(string json, string channel, string component)
    {
        try
        {
            var o = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("the manifest is not an object");
            var version = (string?)o["version"];
            if (string.IsNullOrWhiteSpace(version) || !AppVersion.IsVersion(version))
                throw new FormatException("the manifest names no version");
            var packages = new Dictionary<string, UpdatePackage>();
            foreach (var (key, node) in o["packages"]?.AsObject() ?? [])
            {
                var p = node as JsonObject ?? throw new FormatException($"package {key} is not an object");
                var sha = ((string?)p["sha256"])?.Trim().ToLowerInvariant();
                if (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit) || (long?)p["size"] is not >= 0)
                    throw new FormatException($"package {key} has no size or SHA-256");
                packages[key] = new UpdatePackage((string?)p["url"] ?? throw new FormatException($"package {key} has no url"),
                    (long)p["size"]!, sha, (string?)p["from"]);
            }
            if (component != "app" && !packages.ContainsKey("all"))
                throw new FormatException($"the {component} manifest has no package");
            return new UpdateManifest((string?)o["channel"] ?? channel, version, (string?)o["released"],
                Strings(o["notes"]), packages, Strings(o["requires"])) { Component = component };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("the manifest cannot be read: " + e.Message, e);
        }
    }

    static Dictionary<string, string> Strings(JsonNode? n)
        => n?.AsObject().ToDictionary(p => p.Key, p => (string)p.Value!) ?? new();

    /// <summary>Where the package can be fetched, in order: beside the manifest, then the same path on each
    /// mirror.</summary>
    public static IReadOnlyList<Uri> PackageUrls(UpdateManifest manifest, UpdatePackage package, UpdateConfig config,
        string component)
    {
        var primary = new Uri(new Uri(config.ManifestUrlFor(component)), package.Url);
        var relative = Uri.TryCreate(package.Url, UriKind.Absolute, out _) ? primary.Segments[^1] : package.Url;
        return config.Mirrors
            .Select(m => new Uri(new Uri(m.EndsWith('/') ? m : m + "/"), relative))
            .Prepend(primary).Distinct().ToList();
    }

    /// <summary>
    /// Downloads the package to <paramref name="target"/> through a temporary file beside it, trying each
    /// address in turn. Bytes that are not the package (size or SHA-256) never reach the target:
    /// <see cref="UpdateIntegrityException"/>. The last address's failure is what is thrown.
    /// </summary>
    public static async Task DownloadAsync(HttpClient http, IReadOnlyList<Uri> urls, UpdatePackage package, string target,
        IProgress<(long Received, long Total)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        Exception? last = null;
        foreach (var url in urls)
        {
            try
            {
                await FetchOne(http, url, package, part, progress, ct);
                // An installer is started as a program; elsewhere than Windows that takes the execute bit.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(part, File.GetUnixFileMode(part) | UnixFileMode.UserExecute);
                File.Move(part, target, overwrite: true);
                return;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                try { File.Delete(part); } catch { }
                last = e;
            }
        }
        throw last ?? new InvalidOperationException("no address for the package");
    }

    static async Task FetchOne(HttpClient http, Uri url, UpdatePackage package, string part,
        IProgress<(long Received, long Total)>? progress, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await body.ReadAsync(buffer, ct)) > 0)
            {
                received += n;
                // More bytes than the package has can only be something else; stop reading them.
                if (received > package.Size) throw new UpdateIntegrityException($"{url} is larger than {package.Size} bytes");
                hash.AppendData(buffer, 0, n);
                await file.WriteAsync(buffer.AsMemory(0, n), ct);
                progress?.Report((received, package.Size));
            }
        }
        if (received != package.Size)
            throw new UpdateIntegrityException($"{url} gave {received} bytes, not {package.Size}");
        var sha = Convert.ToHexStringLower(hash.GetHashAndReset());
        if (!sha.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateIntegrityException($"{url} has SHA-256 {sha}, not {package.Sha256}");
    }

    /// <summary>Whether the file is there and is exactly the package (re-hashed, not judged by name).</summary>
    public static bool Matches(string path, UpdatePackage package)
    {
        using var held = OpenVerified(path, package);
        return held != null;
    }

    /// <summary>
    /// Opens the file so that nobody can write or delete it while it is held, and checks it against the
    /// package; the open stream (at position 0) when it matches, else null.
    /// </summary>
    public static FileStream? OpenVerified(string path, UpdatePackage package)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length == package.Size
                && Convert.ToHexStringLower(SHA256.HashData(stream)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                stream.Position = 0;
                return stream;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        stream?.Dispose();
        return null;
    }
}
