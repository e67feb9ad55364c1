using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Core.Localization;
using Link.Core.Updates;
using Microsoft.Win32;

namespace Link.Core.Plugins;

/// <summary>
/// The Webspace browser extension: the package the Hub brings or downloaded, the unpacked copy the browser
/// loads ("Load unpacked" on <see cref="ExtensionDir"/>), the link handler the extension calls back through,
/// what Chrome or Edge say about it in their own profile files, and a desktop icon.
/// The registry and the desktop icon exist only on Windows; elsewhere a read finds nothing.
/// </summary>
public static class WebspacePlugin
{
    /// <summary>Extension versions: one to four dotted numbers. Null (nothing) is older than anything.</summary>
    public sealed class VersionComparer : IComparer<string?>
    {
        public static VersionComparer Instance { get; } = new();
        public int Compare(string? x, string? y) => LiquidComponent.Compare("webspace", x, y);
    }

    /// <summary>The link scheme the extension opens to hand something to the Hub.</summary>
    const string Scheme = "liquid-webspace";
    const string ShortcutName = "Webspace.lnk";

    /// <summary>The folder the browser loads the extension from. It never moves: an unpacked extension's
    /// identity is its path.</summary>
    public static string ExtensionDir => Path.Combine(LinkPaths.LinkDataDir, "Webspace", "extension");
    public static string DownloadDir => Path.Combine(LinkPaths.UpdatesDir, "webspace");
    /// <summary>The link handler program installed with the Hub.</summary>
    public static string ProtocolHandler => Path.Combine(AppContext.BaseDirectory, "WebspaceLink.exe");
    static string BundledDir => Path.Combine(AppContext.BaseDirectory, "plugins");
    static string IconFile => Path.Combine(LinkPaths.LinkDataDir, "Webspace", "webspace.ico");
    static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    // ------------------------------------------------------------------ browsers

    /// <summary>Chrome and Edge as registered under App Paths. Never throws: no registry reads as none.</summary>
    public static IReadOnlyList<BrowserInfo> DetectBrowsers()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var found = new List<BrowserInfo>();
        foreach (var (kind, exe, data) in new[]
                 {
                     (BrowserKind.Edge, "msedge.exe", Path.Combine("Microsoft", "Edge", "User Data")),
                     (BrowserKind.Chrome, "chrome.exe", Path.Combine("Google", "Chrome", "User Data")),
                 })
        {
            var key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe;
            var path = (ReadRegistry(() => Registry.LocalMachine, key, null) ?? ReadRegistry(() => Registry.CurrentUser, key, null))?.Trim('"');
            if (path != null && File.Exists(path)) found.Add(new BrowserInfo(kind, path, Path.Combine(local, data)));
        }
        return found;
    }

    /// <summary>The user's default web browser when it is Chrome or Edge.</summary>
    public static BrowserKind? DefaultBrowser()
        => ReadRegistry(() => Registry.CurrentUser,
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice", "ProgId") switch
            {
                "ChromeHTML" => BrowserKind.Chrome,
                { } id when id.StartsWith("MSEdgeHTM", StringComparison.OrdinalIgnoreCase) => BrowserKind.Edge,
                _ => null,
            };

    static string? ReadRegistry(Func<RegistryKey?> root, string key, string? name)
    {
        // Elsewhere than Windows the registry does not exist; like any failed read, that is "not there".
        try { using var k = root()?.OpenSubKey(key); return k?.GetValue(name) as string; }
        catch (Exception) { return null; }
    }

    public static string ExtensionsUrl(BrowserInfo browser)
        => browser.Kind == BrowserKind.Edge ? "edge://extensions/" : "chrome://extensions/";

    /// <summary>A browser's own pages cannot be opened through the shell, so the browser is started with it.</summary>
    public static void OpenExtensionsPage(BrowserInfo browser) => OpenPage(browser, ExtensionsUrl(browser));

    public static void OpenPage(BrowserInfo browser, string url)
        => Process.Start(new ProcessStartInfo(browser.Exe) { UseShellExecute = false, ArgumentList = { url } })?.Dispose();

    /// <summary>The Webspace page, as the extension's own manifest names it (<c>homepage_url</c>).</summary>
    public static string HubUrl(string language)
        => (string?)Manifest(ExtensionDir)?["homepage_url"] is { } home
            ? home + (home.Contains('?') ? "&" : "?") + "lang=" + Uri.EscapeDataString(language)
            : "about:blank";

    // ------------------------------------------------------------------ packages

    /// <summary>The newest package there is to install: the Hub's own or a download.</summary>
    public static PluginPackage? FindPackage()
    {
        var downloads = Directory.Exists(DownloadDir)
            ? Directory.EnumerateFiles(DownloadDir, WebspaceUpdates.FileNameFor("*"))
                .Select(ReadPackage)
                // A download counts only when its own version is the one its name promised.
                .Where(p => p != null && VersionComparer.Instance.Compare(p.Version, WebspaceUpdates.VersionOf(p.Path)) == 0)
            : [];
        return downloads.Append(BundledPackage()).MaxBy(p => p?.Version, VersionComparer.Instance);
    }

    /// <summary>The package shipped with the Hub (<c>plugins/*.zip</c> beside the program); the newest if several.</summary>
    public static PluginPackage? BundledPackage()
        => Directory.Exists(BundledDir)
            ? Directory.EnumerateFiles(BundledDir, "*.zip").Select(ReadPackage).MaxBy(p => p?.Version, VersionComparer.Instance)
            : null;

    /// <summary>A package with the version its own <c>manifest.json</c> gives; null when it is not one.</summary>
    public static PluginPackage? ReadPackage(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            using var manifest = zip.GetEntry("manifest.json")?.Open();
            return manifest != null && (string?)JsonNode.Parse(manifest)?["version"] is { } v ? new PluginPackage(v, path) : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The version of the extension files in <see cref="ExtensionDir"/>; null when there are none.</summary>
    public static string? InstalledVersion() => (string?)Manifest(ExtensionDir)?["version"];

    static JsonNode? Manifest(string dir)
    {
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json"))); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    /// <summary>Puts the package's files in <see cref="ExtensionDir"/> in place of the old ones (the folder
    /// itself stays), then makes the link handler ours.</summary>
    public static void Install(PluginPackage package)
    {
        var dir = ExtensionDir;
        var staging = dir + ".new";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        // Unpacked beside it first, so a broken package leaves the working copy alone.
        ZipFile.ExtractToDirectory(package.Path, staging);
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.EnumerateFiles(dir)) File.Delete(f);
        foreach (var d in Directory.EnumerateDirectories(dir)) Directory.Delete(d, true);
        foreach (var f in Directory.EnumerateFiles(staging)) File.Move(f, Path.Combine(dir, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(staging)) Directory.Move(d, Path.Combine(dir, Path.GetFileName(d)));
        Directory.Delete(staging, true);
        RegisterProtocol();
    }

    // ------------------------------------------------------------------ link handler

    /// <summary>The program registered for the extension's links; null when none is.</summary>
    public static string? RegisteredHandler()
    {
        var command = ReadRegistry(() => Registry.CurrentUser, @"Software\Classes\" + Scheme + @"\shell\open\command", null)?.Trim();
        if (string.IsNullOrEmpty(command)) return null;
        if (command[0] == '"') { var end = command.IndexOf('"', 1); return end > 1 ? command[1..end] : null; }
        var space = command.IndexOf(' ');
        return space > 0 ? command[..space] : command;
    }

    public static void RegisterProtocol()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        key.SetValue("", "URL:Webspace");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{ProtocolHandler}\" \"%1\"");
    }

    // ------------------------------------------------------------------ the browser's view

    /// <summary>
    /// Reads the last used profile's <c>Preferences</c> and <c>Secure Preferences</c> (either may hold the
    /// extension settings and developer mode, depending on the browser's version).
    /// </summary>
    public static BrowserState ReadState(BrowserInfo browser, string extensionDir)
    {
        try
        {
            var localState = Path.Combine(browser.UserDataDir, "Local State");
            var profile = File.Exists(localState)
                ? (string?)JsonNode.Parse(File.ReadAllText(localState))?["profile"]?["last_used"] ?? "Default"
                : "Default";
            var prefs = new[] { "Preferences", "Secure Preferences" }
                .Select(n => Path.Combine(browser.UserDataDir, profile, n)).Where(File.Exists)
                .Select(f => JsonNode.Parse(File.ReadAllText(f))).OfType<JsonObject>().ToList();
            if (prefs.Count == 0) return new BrowserState(false, false, PluginLoad.Missing, null, []);

            var name = (string?)Manifest(extensionDir)?["name"];
            bool developer = prefs.Any(p => (bool?)p["extensions"]?["ui"]?["developer_mode"] == true);
            var load = PluginLoad.Missing;
            string? running = null;
            var others = new List<string>();
            foreach (var p in prefs)
            foreach (var (_, entry) in p["extensions"]?["settings"] as JsonObject ?? [])
            {
                if ((string?)entry?["path"] is not { } path) continue;
                if (SamePath(path, extensionDir))
                {
                    var reasons = entry["disable_reasons"];
                    bool disabled = (int?)entry["state"] == 0
                        || reasons is JsonArray { Count: > 0 } || (reasons is JsonValue v && v.TryGetValue(out int r) && r != 0);
                    load = disabled || load == PluginLoad.Disabled ? PluginLoad.Disabled : PluginLoad.Loaded;
                    running = (string?)entry["manifest"]?["version"] ?? running;
                }
                // Another unpacked copy of the same extension from elsewhere: the browser may run that one.
                else if ((int?)entry["location"] == 4 && name != null && (string?)entry["manifest"]?["name"] == name
                         && !others.Contains(path, StringComparer.OrdinalIgnoreCase))
                    others.Add(path);
            }
            return new BrowserState(true, developer, load, running, others);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            return new BrowserState(false, false, PluginLoad.Missing, null, []);
        }
    }

    static bool SamePath(string a, string b)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ desktop icon

    public static bool HasDesktopShortcut() => File.Exists(ShortcutPath);

    /// <summary>A desktop icon that opens the Webspace page in the browser, with the extension's own icon.</summary>
    public static void CreateDesktopShortcut(BrowserInfo browser, string language)
    {
        var icon = WriteIcon().Path;
        dynamic link = Shell().CreateShortcut(ShortcutPath);
        link.TargetPath = browser.Exe;
        link.Arguments = HubUrl(language);
        link.IconLocation = (icon ?? browser.Exe) + ",0";
        link.Description = L.T("plugins.shortcut.description");
        link.Save();
    }

    /// <summary>Writes the icon again when the browser, the page, the text or the extension's icon changed.</summary>
    public static bool UpdateDesktopShortcutIfStale(BrowserInfo browser, string language)
    {
        var (icon, changed) = WriteIcon();
        dynamic link = Shell().CreateShortcut(ShortcutPath);
        if (!changed && (string)link.TargetPath == browser.Exe && (string)link.Arguments == HubUrl(language)
            && (string)link.IconLocation == (icon ?? browser.Exe) + ",0"
            && (string)link.Description == L.T("plugins.shortcut.description"))
            return false;
        CreateDesktopShortcut(browser, language);
        return true;
    }

    static dynamic Shell()
        => Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("no Windows shell here"))!;

    /// <summary>
    /// A shortcut wants an .ico: the extension's largest PNG icon is wrapped in one (an icon file may hold a
    /// PNG as is). The path of the icon (null when the extension has none) and whether it changed.
    /// </summary>
    static (string? Path, bool Changed) WriteIcon()
    {
        var icons = Manifest(ExtensionDir)?["icons"] as JsonObject;
        var best = icons?.Select(p => (Size: int.TryParse(p.Key, out var s) ? s : 0, File: (string?)p.Value))
            .Where(p => p.File != null).MaxBy(p => p.Size).File;
        var png = best != null ? Path.Combine(ExtensionDir, best) : null;
        if (png == null || !File.Exists(png)) return (null, false);
        var bytes = File.ReadAllBytes(png);
        int width = bytes.Length > 24 ? (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19] : 0;
        int height = bytes.Length > 24 ? (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23] : 0;
        using var ico = new MemoryStream();
        using (var w = new BinaryWriter(ico, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            w.Write((short)0); w.Write((short)1); w.Write((short)1);                 // header: icon, one image
            w.Write((byte)(width >= 256 ? 0 : width)); w.Write((byte)(height >= 256 ? 0 : height));
            w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32); // colours, planes, bits
            w.Write(bytes.Length); w.Write(6 + 16);                                 // size and offset of the image
            w.Write(bytes);
        }
        var content = ico.ToArray();
        if (File.Exists(IconFile) && File.ReadAllBytes(IconFile).AsSpan().SequenceEqual(content)) return (IconFile, false);
        Directory.CreateDirectory(Path.GetDirectoryName(IconFile)!);
        File.WriteAllBytes(IconFile, content);
        return (IconFile, true);
    }
}
