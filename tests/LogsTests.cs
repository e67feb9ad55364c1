/*
 * Drives the backend through TestHub to test log export ranges, export zips, the tray export
 * consent flow, feedback packages and autostart. It also tests LogExportRange and RuntimeRuns
 * directly. Log lines are stamped with local times measured back from now, so that range filtering
 * can be checked with fixed offsets. FeedbackServer starts a python3 server and writes a key file
 * beside the program. It also resets the static FeedbackChannel.Transport, so that the hub started
 * next builds its transport from that key file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Link.Backend.Services;
using Link.Core;
using Link.Core.Cloud;
using Link.Core.Feedback;
using Link.Core.Localization;
using Link.Core.Logs;
using Xunit;

namespace Link.Tests;

/// <summary>Log export, feedback and start-with-Windows, through the program's own services.</summary>
public class LogsTests
{
    /// <summary>
    /// The timestamp is the local time `ago` before now; for example, 90 seconds ago at
    /// 12:00:00.000 gives "11:58:30.000". The invariant culture keeps ":" and "." as the separators
    /// whatever the current culture is.
    /// </summary>
    static string Line(TimeSpan ago, string message)
        => DateTime.Now.Subtract(ago).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + "\n";

    static void Append(string path, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, string.Concat(lines));
    }

    static string ZipText(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        // Joins each entry's path and text, so a single Contains can check both that an entry
        // exists and what it says.
        return string.Join("\n", z.Entries.Select(e => e.FullName + "\n" + new StreamReader(e.Open()).ReadToEnd()));
    }

    [Fact]
    public async Task Ranges_CarryTheLastRuntimeRun_WhenTheServiceLogHasOne()
    {
        using var hub = await TestHub.StartAsync();
        var without = await hub.CallAsync<LogsService.RangeDto[]>("logs.ranges");
        // The last-run choice is the only one with no minutes that is not "all". With no service
        // log it has no run start.
        var last = Assert.Single(without, r => r.Minutes is null && !r.All);
        Assert.Null(last.LastRunStart);
        // There is one range for every export choice.
        Assert.Equal(LogExportRange.Choices.Count, without.Length);

        Append(LinkPaths.ServiceLog, Line(TimeSpan.FromHours(3), "service start version=1.0"),
            Line(TimeSpan.FromSeconds(90), "service start version=1.1"), Line(TimeSpan.FromSeconds(1), "event glasses.attach info"));
        last = Assert.Single(await hub.CallAsync<LogsService.RangeDto[]>("logs.ranges"), r => r.Minutes is null && !r.All);
        // The newest "service start", written 90 seconds ago, is the last run. The 89–120 second
        // window allows for the time the call takes.
        Assert.InRange((DateTime.Now - last.LastRunStart!.Value).TotalSeconds, 89, 120);
        // A run of about 1.5 minutes is reported as 2 minutes.
        Assert.Equal(2, last.LastRunMinutes);
        Assert.True(last.JustRestarted);
    }

    [Theory]
    [InlineData(null, false, "in-run,hub-recent", "before-run,old-run,hub-old")]
    [InlineData(30, false, "in-run,before-run,hub-recent", "old-run,hub-old")]
    [InlineData(null, true, "in-run,before-run,old-run,hub-recent,hub-old", "")]
    public async Task Export_ZipsTheLogsOfTheRangeWithTheSummaries(int? minutes, bool all, string kept, string left)
    {
        using var hub = await TestHub.StartAsync();
        Append(LinkPaths.ServiceLog, Line(TimeSpan.FromDays(3), "service start version=1.0"), Line(TimeSpan.FromDays(3), "old-run"),
            Line(TimeSpan.FromMinutes(20), "before-run"), Line(TimeSpan.FromMinutes(10), "service start version=1.1"),
            Line(TimeSpan.FromMinutes(5), "in-run"), "  continuation of in-run\n");
        Append(LinkPaths.LinkLog, Line(TimeSpan.FromDays(2), "[x] hub-old"), Line(TimeSpan.FromMinutes(5), "[x] hub-recent"));

        // Null minutes with all=false means the last run. In the rows, the last run drops
        // "before-run" because it comes before the start, 30 minutes keeps it, and "all" keeps
        // everything.
        var dto = await hub.CallAsync<LogsService.ExportDto>("logs.export", minutes, all);

        Assert.Equal(LinkPaths.ExportsDir, Path.GetDirectoryName(dto.ZipPath));
        Assert.Equal(new FileInfo(dto.ZipPath).Length, dto.ZipBytes);
        var text = ZipText(dto.ZipPath);
        // The two logs, the three summaries and the continuation line are present in every case.
        foreach (var part in new[] { "logs/runtime/service.log", "logs/hub/hub.log", "system.json", "health.json", "checks.json", "continuation of in-run" }
                     .Concat(kept.Split(',')))
            Assert.Contains(part, text);
        foreach (var part in left.Split(',', StringSplitOptions.RemoveEmptyEntries))
            Assert.DoesNotContain(part, text);
    }

    [Fact]
    public async Task Export_ThreeAtOnce_RunOneAtATime()
    {
        using var hub = await TestHub.StartAsync();
        // 30,000 lines make each export slow enough that three calls made at once would overlap.
        Append(LinkPaths.LinkLog, Enumerable.Repeat(Line(TimeSpan.FromMinutes(1), "[x] a log long enough for the exports to overlap"), 30_000).ToArray());
        var dtos = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => hub.CallAsync<LogsService.ExportDto>("logs.export", null, true)));
        // None collided, and the last one's hub log tells of the two exports before it.
        Assert.Single(dtos, d => dtos.Count(o => ZipText(d.ZipPath).Contains(o.ZipPath)) == 2);
    }

    [Fact]
    public async Task TrayExport_WithoutConsent_SendsTheUserToSettings_WithConsent_ExportsAndToasts()
    {
        using var hub = await TestHub.StartAsync();
        // Without consent, the export is not made and the user is sent to settings, with the
        // requested 30 minutes attached.
        await hub.CallAsync("tray.action", "export:30");
        var nav = await hub.WaitNotificationAsync("app.navigate");
        Assert.Equal("settings", nav.GetProperty("section").GetString());
        Assert.Equal(30, nav.GetProperty("export").GetProperty("minutes").GetInt32());
        Assert.Equal(JsonValueKind.Object, (await Until(() => hub.Asks.FirstOrDefault(a => a.Method == "shell.show").Params)).ValueKind);
        // No export file may exist yet.
        Assert.False(Directory.Exists(LinkPaths.ExportsDir) && Directory.EnumerateFiles(LinkPaths.ExportsDir).Any());

        await hub.CallAsync("consent.accept");
        await hub.CallAsync("tray.action", "export:all");
        // After consent, the "all" export finishes with a toast that can reveal the zip.
        var toast = await Until(() => hub.Asks.FirstOrDefault(a => a.Method == "shell.toast").Params);
        Assert.Equal("reveal", toast.GetProperty("action").GetString());
        Assert.True(File.Exists(toast.GetProperty("target").GetString()));
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, while the read gives an undefined JsonElement, which is
    /// the default value when no matching request has arrived yet.
    /// </summary>
    static async Task<JsonElement> Until(Func<JsonElement> read)
    {
        for (var i = 0; i < 100 && read().ValueKind == JsonValueKind.Undefined; i++) await Task.Delay(50);
        return read();
    }

    [Fact]
    public async Task FeedbackInfoAndFiles_DescribeLimitsAndPickedFiles()
    {
        using var hub = await TestHub.StartAsync();
        var info = await hub.CallAsync<FeedbackService.InfoDto>("feedback.info");
        // The limits are 10 files and 614,400 bytes (600 × 1024), and no email has been saved yet.
        Assert.Equal((10, 614400L, ""), (info.MaxFiles, info.MaxBytes, info.Email));

        var file = Path.Combine(hub.DataRoot, "shot.png");
        File.WriteAllBytes(file, new byte[1234]);
        // The array is cast to object so it travels as a single argument instead of being spread
        // into the call's params array.
        var files = await hub.CallAsync<FeedbackService.FileDto[]>("feedback.files", (object)new[] { file, file + ".gone" });
        // A picked file that does not exist is still listed, marked as not existing.
        Assert.Equal(new FeedbackService.FileDto(file, "shot.png", 1234, true), files[0]);
        Assert.False(files[1].Exists);
    }

    /// <summary>
    /// The email is given with spaces around it; a later check shows it is saved trimmed.
    /// </summary>
    static Task<FeedbackService.ResultDto> Submit(TestHub hub, string[] attachments, bool includeLogs = true)
        => hub.CallNamedAsync<FeedbackService.ResultDto>("feedback.submit", new
        {
            kind = "issue", summary = "Glasses go black", description = "After a minute", steps = "1. start",
            frequency = "sometimes", email = " me@example.com ", attachments, includeLogs,
        });

    [Fact]
    public async Task Submit_WithoutKeys_KeepsThePackageOnThisPc_WithLogsOnlyUnderConsent()
    {
        // With no transport, the package stays on this PC and is not delivered.
        FeedbackChannel.Transport = null;
        using var hub = await TestHub.StartAsync();
        var note = Path.Combine(hub.DataRoot, "note.txt");
        File.WriteAllText(note, "attached text");

        var first = await Submit(hub, [note, note + ".gone"]);
        Assert.False(first.Delivered);
        // Logs are left out before consent even though includeLogs is true.
        Assert.False(first.LogsIncluded);
        Assert.Equal(LinkPaths.FeedbackDir, Path.GetDirectoryName(first.ZipPath));
        var text = ZipText(first.ZipPath);
        Assert.Contains("attachments/note.txt\nattached text", text);
        Assert.Contains("Glasses go black", text);
        Assert.DoesNotContain("diagnostics/", text);
        Assert.Equal("me@example.com", (await hub.CallAsync<FeedbackService.InfoDto>("feedback.info")).Email);

        await hub.CallAsync("consent.accept");
        var second = await Submit(hub, []);
        Assert.True(second.LogsIncluded);
        Assert.Contains("diagnostics/system.json", ZipText(second.ZipPath));
    }

    [Theory]
    [InlineData(11, 10, "lq.feedback.tooMany", "10")]
    [InlineData(2, 400_000, "lq.feedback.tooLarge", "600 KB")]
    public async Task Submit_RefusesTooManyOrTooLargeAttachments(int count, int bytes, string key, string arg)
    {
        using var hub = await TestHub.StartAsync();
        var files = Enumerable.Range(0, count).Select(i => Path.Combine(hub.DataRoot, $"a{i}.bin")).ToArray();
        foreach (var f in files) File.WriteAllBytes(f, new byte[bytes]);
        var e = await Assert.ThrowsAsync<RpcError>(() => Submit(hub, files));
        Assert.Equal(L.F(key, arg), e.Message);
        // A refused submit writes no package.
        Assert.False(Directory.Exists(LinkPaths.FeedbackDir) && Directory.EnumerateFiles(LinkPaths.FeedbackDir).Any());
    }

    /// <summary>The feedback server stand-in, and the key file beside the program pointing at it.</summary>
    sealed class FeedbackServer : IDisposable
    {
        readonly Process _process;
        public string Dir { get; } = Directory.CreateTempSubdirectory("fbserver").FullName;
        /// <summary>
        /// This file sits beside the program and is shared, so Dispose deletes it.
        /// </summary>
        static string KeyFile => Path.Combine(AppContext.BaseDirectory, CloudKeys.FileName);

        public FeedbackServer(string hubKey = "k1", int maxBytes = 10_000_000, string? url = null)
        {
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var a in new[] { Path.Combine(TestHub.StubsDir, "feedback_server.py"), "--dir", Dir, "--key", "k1", "--max-bytes", maxBytes.ToString() })
                psi.ArgumentList.Add(a);
            _process = Process.Start(psi)!;
            // Unless a URL is given, the address is the second word of the server's first output
            // line.
            url ??= _process.StandardOutput.ReadLine()!.Split(' ')[1];
            // The server always expects key "k1", so any other hubKey is a wrong key.
            File.WriteAllText(KeyFile, JsonSerializer.Serialize(new { feedback = new { global = new { url, key = hubKey } } }));
            FeedbackChannel.Transport = null; // the next hub builds its transport from the key file
        }

        public void Dispose()
        {
            File.Delete(KeyFile);
            FeedbackChannel.Transport = null;
            _process.Kill();
            _process.WaitForExit();
        }
    }

    [Fact]
    public async Task Submit_WithKeys_DeliversToTheFeedbackServer()
    {
        using var server = new FeedbackServer();
        using var hub = await TestHub.StartAsync();
        var result = await Submit(hub, [], includeLogs: false);
        Assert.True(result.Delivered);
        // The first upload to a fresh server folder is given reference FB-000001, and the stored
        // zip has the same bytes as the local one.
        Assert.Equal("FB-000001", result.Reference);
        Assert.Equal(File.ReadAllBytes(result.ZipPath), File.ReadAllBytes(Path.Combine(server.Dir, "FB-000001.zip")));
    }

    [Theory]
    [InlineData("wrong key", "rejected", "401")]
    [InlineData("small limit", "tooLarge", null)]
    [InlineData("unreachable", "network", null)]
    [InlineData("storage gone", "server", "500")]
    public async Task Submit_RefusedUpload_GivesTheLocalizedReason_AndRemovesThePackage(string fault, string failure, string? code)
    {
        // A wrong key is answered with 401, a 100-byte limit refuses the upload, the URL on port 9
        // is unreachable, and deleting the storage folder makes the server fail with 500.
        using var server = new FeedbackServer(fault == "wrong key" ? "wrong" : "k1", fault == "small limit" ? 100 : 10_000_000,
            fault == "unreachable" ? "http://127.0.0.1:9/v1/feedback" : null);
        if (fault == "storage gone") Directory.Delete(server.Dir, true);
        using var hub = await TestHub.StartAsync();
        var e = await Assert.ThrowsAsync<RpcError>(() => Submit(hub, [], includeLogs: false));
        Assert.Equal(code is null ? L.T("lq.feedback.error." + failure) : L.F("lq.feedback.error." + failure, code), e.Message);
        // After a refused upload, no zip package is left in the feedback folder.
        Assert.Empty(Directory.EnumerateFiles(LinkPaths.FeedbackDir, "*.zip"));
    }

    [Fact]
    public async Task AutoStart_IsOffWhereThereIsNoRegistry()
    {
        using var hub = await TestHub.StartAsync();
        // Where there is no registry, setting autostart reports false and reading it stays false.
        Assert.False(await hub.CallAsync<bool>("autostart.set", true));
        Assert.False(await hub.CallAsync<bool>("autostart.get"));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("", "")]
    [InlineData("bogus", "")]
    [InlineData("0", "")]
    [InlineData("-30", "")]
    [InlineData("all", "all")]
    [InlineData("ALL", "all")]
    [InlineData("180", "180")]
    public void RangeKeys_ReadBackToTheirChoice_UnknownMeansLastRun(string? key, string expected)
    {
        // Null, empty, unknown, zero and negative keys all fall back to the last run, whose key is
        // "". "all" is read without regard to case.
        Assert.Equal(expected, LogExportRange.FromKey(key).Key);
        Assert.All(LogExportRange.Choices, c => Assert.Equal(c, LogExportRange.FromKey(c.Key)));
        Assert.Single(LogExportRange.Choices, c => c == LogExportRange.LastRun);
    }

    [Fact]
    public void LastRun_IsFoundBehindAMegabyteOfLaterLines_AndIsNullWithoutAStart()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory("runs").FullName, "service.log");
        Assert.Null(RuntimeRuns.Last(log));
        var filler = Line(TimeSpan.FromMinutes(1), "renderlog App | Frames | fps = 60");
        Append(log, Line(TimeSpan.FromHours(2), "service start version=1.0"), Line(TimeSpan.FromHours(1), "service start version=2.5"));
        // About a megabyte of filler after the starts means the last start has to be found behind
        // it.
        Append(log, Enumerable.Repeat(filler, 1_000_000 / filler.Length).ToArray());
        Assert.Equal("2.5", RuntimeRuns.Last(log)?.Version);
        // A start line without a timestamp does not count, so no run is found.
        File.WriteAllText(log, filler + "service start version=9 (no stamp)\n");
        Assert.Null(RuntimeRuns.Last(log));
    }
}
