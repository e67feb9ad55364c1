/*
 * These tests check the hub's own update, the runtime update and the Plugins page end to end, and
 * they check the version, decision and package logic directly. Feed runs a python3 server over a
 * temp folder and points LIQUID_UPDATE_FEED at it. Manifest and Installer put files into that
 * folder. The LIQUID_INSTALLER_* variables set through Env control what the installer script does
 * and where it records its runs. Start waits until the plugin updater has logged its feed line,
 * and Until reads update notifications until one matches. Env and Feed put the environment back
 * when they are disposed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Link.Backend;
using Link.Backend.Services;
using Link.Core;
using Link.Core.Localization;
using Link.Core.Plugins;
using Link.Core.Updates;
using Xunit;

namespace Link.Tests;

/// <summary>Hub update, runtime update and the Plugins page, through the program over the feed and installer
/// stand-ins (stubs/update_feed.py, stubs/installer.py).</summary>
public class UpdatesTests
{
    /// <summary>Sets environment variables for one test and puts the old values back after it.</summary>
    sealed class Env : IDisposable
    {
        /// <summary>
        /// Each variable's earlier value is recorded before it is overwritten, and Dispose writes
        /// these values back.
        /// </summary>
        readonly List<(string, string?)> _was = [];
        public Env(params (string Name, string? Value)[] vars)
        {
            foreach (var (name, value) in vars)
            {
                _was.Add((name, Environment.GetEnvironmentVariable(name)));
                Environment.SetEnvironmentVariable(name, value);
            }
        }
        public void Dispose() { foreach (var (n, v) in _was) Environment.SetEnvironmentVariable(n, v); }
    }

    /// <summary>The feed stand-in on a free 127.0.0.1 port over a temp folder; LIQUID_UPDATE_FEED names it.</summary>
    sealed class Feed : IDisposable
    {
        public string Dir { get; } = Directory.CreateTempSubdirectory("feed").FullName;
        readonly Process _server;
        readonly Env _env;

        public Feed()
        {
            // The server script is given the folder it serves, and its stdout is read to learn
            // where it listens.
            _server = Process.Start(new ProcessStartInfo("python3")
            {
                ArgumentList = { Path.Combine(TestHub.StubsDir, "update_feed.py"), Dir }, RedirectStandardOutput = true,
            })!;
            // The second space-separated word of the first line the script prints is taken as the
            // base URL, and app.json is appended to it for the hub's feed variable.
            var url = _server.StandardOutput.ReadLine()!.Split(' ')[1];
            _env = new Env(("LIQUID_UPDATE_FEED", url + "app.json"));
        }

        /// <summary>A manifest; packages without size and SHA-256 get them from the feed.</summary>
        public void Manifest(string component, string version, object? packages = null, object? requires = null)
            => File.WriteAllText(Path.Combine(Dir, component + ".json"), JsonSerializer.Serialize(new
            {
                version, released = "2026-12-01", notes = new { en = "notes " + version },
                packages = packages ?? new { }, requires = requires ?? new { },
            }));

        /// <summary>The installer stand-in, put on the feed as a package.</summary>
        public object Installer(string name)
        {
            // The script is copied under the package name, and only a url is returned, so the feed
            // fills in the size and hash.
            File.Copy(Path.Combine(TestHub.StubsDir, "installer.py"), Path.Combine(Dir, name));
            return new { url = name };
        }

        /// <summary>
        /// The server is killed first, and then the feed variable is restored.
        /// </summary>
        public void Dispose() { _server.Kill(); _env.Dispose(); }
    }

    /// <summary>Starts a hub and waits until the update services have started (the hub answers calls just
    /// before they do): the plugin updater, started last of them, logs its feed.</summary>
    static async Task<TestHub> Start(string[]? args = null, string? root = null)
    {
        // This counts the updater's feed lines in the hub log; an IOException, such as a missing
        // file, counts as zero.
        int Started()
        {
            try { return File.ReadAllLines(LinkPaths.LinkLog).Count(l => l.Contains("[plugin-update] feed")); }
            catch (IOException) { return 0; }
        }
        // A fresh root has no log yet, so only a restart on an earlier root needs the existing
        // count as its baseline.
        int before = root == null ? 0 : Started();
        var hub = await TestHub.StartAsync(args, root);
        // This polls for up to about ten seconds and then returns the hub even if the line never
        // appeared.
        for (int i = 0; i < 100 && Started() <= before; i++) await Task.Delay(100);
        return hub;
    }

    /// <summary>
    /// This takes queued notifications of that name one at a time, each waited for up to 30 s, and
    /// drops every state that fails done. A TimeoutException ends the loop if none matches.
    /// </summary>
    static async Task<T> Until<T>(TestHub hub, string notification, Func<T, bool> done)
    {
        while (true)
        {
            var state = (await hub.WaitNotificationAsync(notification, 30000)).Deserialize<T>(HubServer.JsonOptions)!;
            if (done(state)) return state;
        }
    }

    /// <summary>
    /// The package holds only a manifest.json naming Webspace and the given version, which is what
    /// the plugin code reads as the package's version.
    /// </summary>
    static void Zip(string path, string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("manifest.json").Open());
        w.Write(JsonSerializer.Serialize(new { name = "Webspace", version }));
    }

    [Fact]
    public async Task Update_WithoutFeed_IsOff()
    {
        // A null value removes the variable, so the hub starts with no feed at all.
        using var env = new Env(("LIQUID_UPDATE_FEED", null));
        using var hub = await TestHub.StartAsync();
        var state = await hub.CallAsync<UpdateService.StateDto>("update.check");
        Assert.False(state.Configured);
        Assert.Equal("idle", state.State);
        Assert.False((await hub.CallAsync<UpdateService.InstallResult>("update.install")).Started);
    }

    [Theory]
    [InlineData("0.9.0")]
    [InlineData(null)]
    public async Task Update_Check_SaysUpToDate_WhenTheFeedIsNoNewer(string? version)
    {
        using var feed = new Feed();
        // The dev package reuses the same file by url alone.
        feed.Manifest("app", version ?? AppVersion.Current, new { user = feed.Installer("a.exe"), dev = new { url = "a.exe" } });
        using var hub = await Start();
        var state = await hub.CallAsync<UpdateService.StateDto>("update.check");
        Assert.Equal(("upToDate", true, "custom"), (state.State, state.Configured, state.Channel));
        Assert.Null(state.Available);
        // The earliest update.changed still queued is the "checking" state the check pushed before
        // it answered.
        Assert.Equal("checking", (await Until<UpdateService.StateDto>(hub, "update.changed", _ => true)).State);
    }

    [Fact]
    public async Task Update_DownloadsVerifies_Installs_AndReportsTheOutcomeAfterTheRestart()
    {
        using var feed = new Feed();
        var installer = feed.Installer("LiquidHub-9.0.0-setup.exe");
        feed.Manifest("app", "9.0.0", new { user = installer, dev = installer });
        var record = Path.Combine(feed.Dir, "runs.jsonl");
        // These variables make the installer exit with 1 and report an access-denied error, keep
        // it running for a while, and record its arguments.
        using var env = new Env(("LIQUID_INSTALLER_EXIT", "1"), ("LIQUID_INSTALLER_WAIT", "8"),
            ("LIQUID_INSTALLER_ERROR", "DeleteFile failed; code 5. Access is denied."), ("LIQUID_INSTALLER_RECORD", record));
        string root;
        using (var hub = await Start())
        {
            root = hub.DataRoot;
            // The check answers "available" right away and downloads in the background, so the
            // test waits for a "ready" push.
            Assert.Equal("available", (await hub.CallAsync<UpdateService.StateDto>("update.check")).State);
            var ready = await Until<UpdateService.StateDto>(hub, "update.changed", s => s.State == "ready");
            Assert.Equal(("9.0.0", "notes 9.0.0"), (ready.Available!.Version, ready.Available.Notes));
            var target = Path.Combine(LinkPaths.UpdatesDir, "9.0.0", "LiquidHub-9.0.0-setup.exe");
            // The download is kept under UpdatesDir/<version> with the package's name and must
            // equal the file on the feed byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(feed.Dir, "LiquidHub-9.0.0-setup.exe")), File.ReadAllBytes(target));

            Assert.True((await hub.CallAsync<UpdateService.InstallResult>("update.install")).Started);
            Assert.Equal("installing", (await hub.CallAsync<UpdateService.StateDto>("update.state")).State);
            // The installer log named by /LOG appears once the installer has started, and the
            // record file then holds exactly one run.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(LinkPaths.UpdatesDir, "install-9.0.0.log")); i++) await Task.Delay(100);
            var args = JsonDocument.Parse(File.ReadAllLines(record).Single()).RootElement.GetProperty("args").EnumerateArray()
                .Select(a => a.GetString()).ToList();
            Assert.Contains("/UPDATE", args);
            Assert.Contains("/LOG=" + Path.Combine(LinkPaths.UpdatesDir, "install-9.0.0.log"), args);
        } // the Hub goes while the installer still runs, as the real installer closes it

        // The same root with --after-update makes the new hub report the outcome of the installer
        // the previous hub started.
        using var again = await Start(["--after-update"], root);
        var after = await again.CallAsync<UpdateService.StateDto>("update.state");
        // The installer's "Access is denied" error must come back as the access reason text, with
        // success false.
        Assert.Equal(new UpdateService.ResultDto(false, "9.0.0", "notes 9.0.0", L.T("lq.update.reason.access")), after.Result);
        Assert.Equal("ready", after.State); // the verified file is offered again
        await again.CallAsync("update.dismissResult");
        // After dismissResult the test expects the next queued update.changed to carry no result.
        Assert.Null((await Until<UpdateService.StateDto>(again, "update.changed", _ => true)).Result);
    }

    [Fact]
    public async Task Update_PackageWithTheWrongHash_IsRefused()
    {
        using var feed = new Feed();
        // The manifest gives its own sha256, so the feed does not fill one in, and the downloaded
        // file fails verification.
        var bad = new { url = "LiquidHub-9.0.0-setup.exe", sha256 = new string('0', 64) };
        feed.Installer("LiquidHub-9.0.0-setup.exe");
        feed.Manifest("app", "9.0.0", new { user = bad, dev = bad });
        using var hub = await Start();
        await hub.CallAsync("update.check");
        await Until<UpdateService.StateDto>(hub, "update.changed", s => s.State == "downloading");
        var refused = await Until<UpdateService.StateDto>(hub, "update.changed", s => s.State != "downloading");
        // After the download is refused, the state goes back to available with no progress.
        Assert.Equal(("available", null), (refused.State, refused.Progress));
        // The rejected file is not left in the version folder, so install has nothing to start.
        Assert.Empty(Directory.GetFiles(Path.Combine(LinkPaths.UpdatesDir, "9.0.0")));
        Assert.False((await hub.CallAsync<UpdateService.InstallResult>("update.install")).Started);
    }

    [Fact]
    public async Task RuntimeUpdate_NeedsANewerHubFirst()
    {
        using var feed = new Feed();
        // The runtime requires hub 9.0.0, which is newer than the hub under test.
        feed.Manifest("runtime", "2.0.0.1234", new { all = feed.Installer("r.exe") }, new { app = "9.0.0" });
        using var hub = await Start();
        var state = await hub.CallAsync<RuntimeUpdateService.StateDto>("runtime.update.check");
        Assert.Equal("needsOther", state.State);
        // The fourth version part is shown in parentheses: 2.0.0.1234 becomes "2.0.0 (1234)".
        Assert.Equal(L.F("lq.runtimeUpdate.needsApp", "2.0.0 (1234)", "9.0.0"), state.Needs);
        Assert.Null(state.Available);
    }

    [Fact]
    public async Task RuntimeUpdate_DownloadsAndInstalls_AndSaysWhenTheInstallerFails()
    {
        using var feed = new Feed();
        feed.Manifest("runtime", "2.0.0", new { all = feed.Installer("r.exe") }, new { app = "0.1" });
        // XR_RUNTIME_JSON points at this file, so its runtime version, 1.0.0, is taken as the
        // installed runtime.
        var runtime = Path.Combine(feed.Dir, "runtime-manifest.json"); // the runtime here, as OpenXR names it
        File.WriteAllText(runtime, JsonSerializer.Serialize(new
        {
            file_format_version = "1.0.0", runtime = new { name = "DORVIVIA Runtime", library_path = runtime, version = "1.0.0" },
        }));
        // The installer is set to exit with 3 and print "Setup aborted".
        using var env = new Env(("LIQUID_INSTALLER_EXIT", "3"), ("LIQUID_INSTALLER_ERROR", "Setup aborted"),
            ("LIQUID_INSTALLER_RECORD", Path.Combine(feed.Dir, "runs.jsonl")), ("XR_RUNTIME_JSON", runtime));
        using var hub = await Start();

        await hub.CallAsync("runtime.update.check");
        var ready = await Until<RuntimeUpdateService.StateDto>(hub, "runtime.update.changed", s => s.State == "ready");
        Assert.Equal(("1.0.0", "2.0.0"), (ready.Current, ready.Available!.Version));
        Assert.True(File.Exists(Path.Combine(RuntimeUpdates.Dir, RuntimeUpdates.FileNameFor("2.0.0"))));

        Assert.True((await hub.CallAsync<RuntimeUpdateService.InstallResult>("runtime.update.install")).Started);
        // A failed install returns the state to ready, and Error combines the exit code with the
        // prefixed installer message.
        var failed = await Until<RuntimeUpdateService.StateDto>(hub, "runtime.update.changed", s => s.State == "ready");
        Assert.Equal(L.F("lq.update.installFailed", 3, "Error: Setup aborted"), failed.Error);
        await hub.CallAsync("runtime.update.dismissResult");
        Assert.Null((await hub.CallAsync<RuntimeUpdateService.StateDto>("runtime.update.state")).Result);
    }

    [Fact]
    public async Task Plugins_PageWithoutABrowser_SaysSo()
    {
        using var hub = await TestHub.StartAsync();
        var page = await hub.CallAsync<PluginsService.PluginsState>("plugins.refresh");
        Assert.Equal((false, L.T("plugins.noBrowser"), "none"), (page.HasBrowser, page.StatusText, page.StatusKind));
        Assert.Equal(WebspacePlugin.ExtensionDir, page.ExtensionDir);
        await hub.CallAsync("plugins.setGuideExpanded", false);
        // With no browser found, install and createShortcut both answer with a null result and
        // false.
        Assert.Equal(new PluginsService.ActionResult(null, false), await hub.CallAsync<PluginsService.ActionResult>("plugins.install"));
        Assert.Equal(new PluginsService.ActionResult(null, false), await hub.CallAsync<PluginsService.ActionResult>("plugins.createShortcut"));
    }

    [Theory]
    [InlineData("0.1", "2.0.0", true)]    // a newer package is fetched and the older download swept
    [InlineData("9.0.0", "2.0.0", false)] // needs a newer Hub: nothing fetched, the page says why
    [InlineData("0.1", "1.5.0", false)]   // the package is not the version the feed says: not kept
    public async Task Plugins_CheckUpdate_DownloadsOnlyAUsableNewerPackage(string needsApp, string inside, bool kept)
    {
        using var feed = new Feed();
        // The zip on the feed holds the version given in "inside", which may differ from the 2.0.0
        // the manifest announces.
        Zip(Path.Combine(feed.Dir, "w.zip"), inside);
        feed.Manifest("webspace", "2.0.0", new { all = new { url = "w.zip" } }, new { app = needsApp });
        using var hub = await Start();
        // An older download is placed after the hub has started, and refresh reports its 1.0.0.
        Zip(Path.Combine(WebspacePlugin.DownloadDir, "webspace-1.0.0.zip"), "1.0.0");
        Assert.Equal("1.0.0", (await hub.CallAsync<PluginsService.PluginsState>("plugins.refresh")).Version);

        await hub.CallAsync("plugins.checkUpdate");
        var page = await hub.CallAsync<PluginsService.PluginsState>("plugins.refresh");
        var blocked = needsApp == "9.0.0";
        // Kept: 2.0.0 stays and 1.0.0 is swept. Blocked: only 1.0.0 stays and the note names the
        // needed hub. Mismatched: both are gone and Version is empty.
        Assert.Equal(kept, File.Exists(Path.Combine(WebspacePlugin.DownloadDir, "webspace-2.0.0.zip")));
        Assert.Equal(blocked, File.Exists(Path.Combine(WebspacePlugin.DownloadDir, "webspace-1.0.0.zip")));
        Assert.Equal(blocked ? L.F("plugins.update.needsApp", "2.0.0", "9.0.0") : null, page.UpdateNote);
        Assert.Equal(kept ? "2.0.0" : blocked ? "1.0.0" : "", page.Version);
    }

    /// <summary>
    /// Versions compare part by part as numbers, so 2.10.0 beats 2.9.0. A missing part counts as
    /// zero, a suffixed version sorts below the plain one, and unparsable or null versions sort
    /// lowest. A fourth part counts too.
    /// </summary>
    [Theory]
    [InlineData("2.10.0", "2.9.0", 1)]
    [InlineData("2.4", "2.4.0", 0)]
    [InlineData("2.4.0-beta", "2.4.0", -1)]
    [InlineData("garbage", "0.0.1", -1)]
    [InlineData(null, "0.0.1", -1)]
    [InlineData("1.0.0.7", "1.0.0", 1)]
    public void Versions_CompareByNumber(string? a, string? b, int expected)
    {
        Assert.Equal(expected, AppVersion.Compare(a, b));
        // The plugin comparer, given the arguments swapped, must return the opposite sign, so both
        // comparisons agree.
        Assert.Equal(-expected, WebspacePlugin.VersionComparer.Instance.Compare(b, a));
    }

    /// <summary>
    /// Builds a feed manifest with one "all" package and, when needsApp is given, an "app"
    /// requirement.
    /// </summary>
    static UpdateManifest Offer(string version, string? needsApp = null)
        => new("stable", version, null, new(), new() { ["all"] = new UpdatePackage("p.zip", 1, new string('a', 64)) },
            needsApp == null ? new() : new() { ["app"] = needsApp });

    [Theory]
    [InlineData("2.0", "2.0", null, null, "UpToDate")]
    [InlineData("2.0", "1.0", "2.0", null, "UpToDate")]   // the Hub already brings it
    [InlineData("2.0", null, null, null, "Available")]
    [InlineData("2.0", "1.0", "1.5", null, "Available")]
    [InlineData("2.0", "1.0", null, "9.0", "NeedsOther")]
    [InlineData("2.0", "1.0", null, "0.5", "Available")]
    public void Decide_PerCase(string feed, string? installed, string? bundled, string? needsApp, string verdict)
    {
        // Only the hub reports a version (1.0.0), so needsApp 9.0 is unmet while 0.5 is met.
        Func<string, string?> versions = c => c == "app" ? "1.0.0" : null;
        var web = WebspaceUpdates.Decide(Offer(feed, needsApp), installed, bundled, versions);
        var expected = Enum.Parse<ComponentVerdict>(verdict);
        Assert.Equal(expected, web.Verdict);
        // A package is returned exactly when the verdict is Available.
        Assert.Equal(web.Verdict == ComponentVerdict.Available, web.Package != null);
        // The runtime decision takes no bundled version, so it is compared only in the cases
        // without one.
        if (bundled == null)
        {
            var runtime = RuntimeUpdates.Decide(Offer(feed, needsApp), installed, versions);
            Assert.Equal(expected, runtime.Verdict);
            // A NeedsOther verdict lists the one unmet requirement, and every other verdict lists
            // none.
            Assert.Equal(expected == ComponentVerdict.NeedsOther ? 1 : 0, runtime.Unmet.Count);
        }
    }

    [Theory]
    [InlineData("same", true)]
    [InlineData("changed", false)]
    [InlineData("short", false)]
    [InlineData("missing", false)]
    public void PackageFile_IsTrustedOnlyWhenSizeAndHashMatch(string file, bool trusted)
    {
        var bytes = "installer bytes"u8.ToArray();
        var package = new UpdatePackage("x.exe", bytes.Length, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)));
        var path = Path.Combine(Directory.CreateTempSubdirectory("pkg").FullName, "x.exe");
        // "changed" flips the lowest bit of the first byte, "short" drops the last byte and
        // "missing" writes no file, so only "same" matches both size and hash.
        if (file == "changed") bytes[0] ^= 1;
        if (file != "missing") File.WriteAllBytes(path, file == "short" ? bytes[..^1] : bytes);
        Assert.Equal(trusted, UpdateFeed.Matches(path, package));
        using var held = UpdateFeed.OpenVerified(path, package);
        // OpenVerified returns a stream at position 0 only for a matching file and nothing
        // otherwise.
        Assert.Equal(trusted, held is { Position: 0 });
    }

    [Theory]
    [InlineData(false, "2.3.0", false, "patch")]
    [InlineData(false, "2.3.0", true, "full")]  // the patch failed here once: the full installer
    [InlineData(false, "2.2.0", false, "full")] // no patch from this version
    [InlineData(true, "2.3.0", false, null)]    // nothing for a developer build
    public void Manifest_PicksThePackageForThisHub(bool dev, string current, bool patchFailed, string? expected)
    {
        var full = new UpdatePackage("full.exe", 1, new string('a', 64));
        // The patch applies only from 2.3.0, so it is picked only when the running hub is 2.3.0
        // and no patch has failed before. Otherwise the full installer is picked, and a developer
        // build gets nothing.
        var patch = new UpdatePackage("patch.exe", 1, new string('b', 64), "2.3.0");
        var m = new UpdateManifest("stable", "2.4.0", null, new(), new() { ["user"] = full, ["user-from-2.3.0"] = patch }, new());
        Assert.Equal(expected switch { "patch" => patch, "full" => full, _ => null }, m.PackageFor(dev, current, patchFailed));
    }
}
