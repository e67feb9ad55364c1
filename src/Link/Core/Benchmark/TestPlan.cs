using Link.Core.Localization;

namespace Link.Core.Benchmark;

public enum TestPlanKind { Standard, Benchmark }

/// <summary>What a diagnostic run does. The presets are the starting points; the wizard edits a Clone of one,
/// never a preset itself.</summary>
public sealed class TestPlan
{
    public TestPlanKind Kind { get; private init; }

    // Looked up on each read, so a plan built before a language switch still reads in the new one.
    public string Name => L.T(Key + ".name");
    public string Description => L.T(Key + ".description");
    string Key => Kind == TestPlanKind.Benchmark ? "plan.benchmark" : "plan.standard";

    /// <summary>The benchmark ends when its sweep does; only the standard run is timed.</summary>
    public bool HasDuration => Kind == TestPlanKind.Standard;
    /// <summary>Restarting the benchmark mid-sweep would leave a result nobody can compare.</summary>
    public bool CanRestartOnCrash => Kind == TestPlanKind.Standard;
    public bool RequiresBenchmarkProgram => Kind == TestPlanKind.Benchmark;

    /// <summary>0 runs until the user stops it.</summary>
    public int DurationMinutes { get; set; }
    /// <summary>The load the official test scene draws, in percent of its standard scene (0–200).</summary>
    public int MixedLevel { get; set; }
    /// <summary>Null: follow whichever XR program connects to the runtime.</summary>
    public string? ProgramId { get; set; }
    public string? ProgramName { get; set; }
    public bool RestartAppOnCrash { get; set; }
    public bool RestartRuntimeOnCrash { get; set; }

    /// <summary>How the session folder names the kind ("benchmark-only" has no render log of its own).</summary>
    public string KindText => Kind == TestPlanKind.Benchmark ? "benchmark-only" : "standard";

    public static IEnumerable<TestPlan> Presets() => [Standard(), Benchmark()];

    public static TestPlan Standard() => new()
    {
        Kind = TestPlanKind.Standard, DurationMinutes = 10, MixedLevel = 100, RestartAppOnCrash = true,
    };

    public static TestPlan Benchmark() => new()
    {
        Kind = TestPlanKind.Benchmark, ProgramId = OfficialApps.Benchmark.Id, ProgramName = OfficialApps.Benchmark.Name,
    };

    public TestPlan Clone() => (TestPlan)MemberwiseClone();

    /// <summary>The plan in words, as the wizard shows it under the form.</summary>
    public string Summary
    {
        get
        {
            if (Kind == TestPlanKind.Benchmark) return L.T("plan.summary.benchmark");
            var parts = new List<string>
            {
                string.IsNullOrEmpty(ProgramId) ? L.T("plan.summary.attach") : L.F("plan.summary.program", ProgramName ?? ProgramId),
                DurationMinutes > 0 ? L.F("plan.summary.minutes", DurationMinutes) : L.T("plan.summary.untilStopped"),
            };
            if (ProgramId == OfficialApps.TestScene.Id) parts.Add(L.F("plan.summary.mixed", MixedLevel));
            parts.Add(L.T((RestartAppOnCrash, RestartRuntimeOnCrash) switch
            {
                (true, true) => "plan.summary.restartBoth",
                (true, false) => "plan.summary.restartApp",
                (false, true) => "plan.summary.restartRuntime",
                _ => "plan.summary.noRestart",
            }));
            return parts.Aggregate(L.Then);
        }
    }
}
