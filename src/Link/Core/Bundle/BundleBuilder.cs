using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Core.Analysis;
using Link.Core.Benchmark;
using Link.Core.Checks;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Runtime;

namespace Link.Core.Bundle;

/// <summary>The user's answers on what went wrong during the run; null where he gave none.</summary>
public sealed record UserFeedback(bool? Latency, bool? FrameDrops, bool? Jitter);

/// <summary>Where a bundle went, and what the analysis made of it (null when it could not analyze).</summary>
public sealed record BundleResult(string Directory, string ZipPath, long ZipBytes, SessionAnalysis? Analysis);

/// <summary>Writes a run's session folder (see the session folder contract) under the sessions root, analyzes
/// it, and zips it beside itself. Packing the same run again rewrites both.</summary>
public sealed class BundleBuilder(IDeviceHost host, LinkSettings settings)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static int _packs;

    /// <summary>Changes whenever a pack has written a session folder, so readers that keep one know to read it again.</summary>
    public static int Packs => Volatile.Read(ref _packs);

    public BundleResult Build(SessionRecord record, RuntimeSnapshot runtime, IReadOnlyDictionary<string, CheckResult>? checks,
        IReadOnlyList<string> logTail, string? note, UserFeedback? feedback)
    {
        var dir = Path.Combine(LinkPaths.SessionsDir, record.SessionId);
        // A repack starts clean, so an analysis of the earlier pack is never taken for this one.
        if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        System.IO.Directory.CreateDirectory(dir);

        var (glasses, device) = (Glasses(), Device());
        var plan = record.Plan;
        var session = new JsonObject
        {
            ["schema"] = 1,
            ["id"] = record.SessionId,
            ["startedUtc"] = record.StartedUtc,
            ["endedUtc"] = record.EndedUtc,
            ["outcome"] = record.Outcome switch
            {
                SessionOutcome.Completed => "completed",
                SessionOutcome.Failed => "failed",
                _ => "aborted",
            },
            ["failureMessage"] = record.FailureMessage,
            ["problemCount"] = record.ProblemCount,
            ["note"] = note,
            ["feedback"] = feedback is null ? null : JsonSerializer.SerializeToNode(feedback, Json),
            ["plan"] = new JsonObject
            {
                ["name"] = plan.Name,
                ["kind"] = plan.KindText,
                ["programId"] = plan.ProgramId,
                ["programName"] = plan.ProgramName,
                // The program is fixed for the whole run; the hub has no rotating plan.
                ["switchMode"] = "fixed",
                ["switchIntervalSeconds"] = null,
                ["switches"] = null,
                ["mixedLevel"] = plan.RequiresBenchmarkProgram ? null : plan.MixedLevel,
                ["durationMinutes"] = plan.HasDuration ? plan.DurationMinutes : null,
                ["restartApp"] = plan.RestartAppOnCrash,
                ["restartRuntime"] = plan.RestartRuntimeOnCrash,
            },
            ["glasses"] = glasses,
            ["runtime"] = new JsonObject
            {
                ["version"] = record.RuntimeVersion ?? runtime.Viture?.Version,
                ["manifestPath"] = record.ManifestPath ?? runtime.Viture?.ManifestPath,
            },
            ["device"] = device,
            ["sessionStarts"] = record.SessionStarts,
            ["sessionFailures"] = new JsonArray(record.SessionFailures.Select(f => (JsonNode?)f).ToArray()),
        };
        Write(dir, "session.json", session.ToJsonString(Json));
        File.WriteAllLines(Path.Combine(dir, "render.log"), logTail);
        File.WriteAllLines(Path.Combine(dir, "events.jsonl"), record.Events.Select(e => JsonSerializer.Serialize(new
        {
            kind = e.Kind, code = e.Code, epochMs = e.EpochMs, message = e.Message, isProblem = e.IsProblem,
        })));

        var checkNode = new JsonObject();
        var checkFacts = new JsonObject();
        foreach (var (id, r) in checks ?? new Dictionary<string, CheckResult>())
        {
            var status = r.Status.ToString().ToLowerInvariant();
            checkNode[id] = new JsonObject { ["status"] = status, ["summary"] = r.Summary, ["detail"] = r.Detail };
            checkFacts[id] = status;
        }
        Write(dir, "checks.json", checkNode.ToJsonString(Json));
        Write(dir, "facts.json", new JsonObject
        {
            ["checks"] = checkFacts,
            ["device"] = Facts(device, glasses),
            ["runtime"] = new JsonObject
            {
                ["version"] = record.RuntimeVersion,
                ["manifestPath"] = record.ManifestPath,
                ["activeManifest"] = runtime.ActiveManifestPath,
                ["isActive"] = runtime.VitureIsActive.ToString().ToLowerInvariant(),
            },
        }.ToJsonString(Json));
        for (int i = 0; i < record.Benchmarks.Count; i++) Write(dir, $"benchmark-{i + 1}.json", record.Benchmarks[i]);

        // The analysis writes analysis.json into the folder, so it goes before the zip.
        SessionAnalysis? analysis = null;
        try { analysis = SessionAnalyzer.AnalyzeDirectory(dir, imported: false); }
        catch (Exception ex) { HubLog.Write("diag", "analysis failed: " + ex.Message); }
        Interlocked.Increment(ref _packs);

        var zip = dir + ".zip";
        File.Delete(zip);
        ZipFile.CreateFromDirectory(dir, zip);
        return new BundleResult(dir, zip, new FileInfo(zip).Length, analysis);
    }

    static void Write(string dir, string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);

    // Each probe on its own: a host that cannot tell one thing still gives the rest.
    JsonObject Glasses()
    {
        var o = new JsonObject();
        try
        {
            if (GlassesCatalog.FindGlasses(host.GetUsbDevices()) is { } g)
            {
                o["model"] = GlassesCatalog.Lookup(g.Pid)?.Name ?? g.Name;
                o["pid"] = $"0x{g.Pid:X4}";
                o["firmware"] = RuntimeFirmwareLog.Shared.Latest(g.Pid)?.Version;
            }
        }
        catch (Exception) { }
        try
        {
            if (GlassesCatalog.FindDisplay(host.GetDisplays()) is { } d)
            {
                o["displayMode"] = d.Width >= 3840 ? "3D" : "2D";
                o["displayHz"] = d.RefreshHz;
            }
        }
        catch (Exception) { }
        return o;
    }

    JsonObject Device()
    {
        var o = new JsonObject { ["model"] = null, ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription };
        try
        {
            var info = host.GetDeviceInfo();
            o["cpu"] = info.Cpu;
            o["gpu"] = info.Gpus.Count > 0 ? string.Join(" | ", info.Gpus.Select(g => g.Name)) : null;
            o["osBuild"] = info.OsBuild;
            o["memoryGb"] = Math.Round(info.TotalMemoryBytes / (1024.0 * 1024 * 1024));
        }
        catch (Exception) { }
        return o;
    }

    JsonObject Facts(JsonObject device, JsonObject glasses)
    {
        var o = new JsonObject { ["language"] = settings.Language ?? L.Language };
        foreach (var (k, v) in device.Concat(glasses.Select(kv => new KeyValuePair<string, JsonNode?>("glasses." + kv.Key, kv.Value))))
            if (v is not null) o[k] = v.ToString();
        return o;
    }
}
