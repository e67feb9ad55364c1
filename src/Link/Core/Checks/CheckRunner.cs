namespace Link.Core.Checks;

/// <summary>Runs a fixed list of checks one after another against one context.</summary>
public sealed class CheckRunner
{
    public CheckRunner(IReadOnlyList<ICheck> checks) => Checks = checks;

    public IReadOnlyList<ICheck> Checks { get; }

    /// <summary>Runs every check, telling each result as it comes. A check that throws counts as failed
    /// with the error as its detail, so the result always holds every check's id.</summary>
    public async Task<IReadOnlyDictionary<string, CheckResult>> RunAllAsync(CheckContext ctx, Action<ICheck, CheckResult> onResult, CancellationToken ct)
    {
        var results = new Dictionary<string, CheckResult>();
        foreach (var check in Checks)
        {
            ct.ThrowIfCancellationRequested();
            CheckResult r;
            try { r = await check.RunAsync(ctx, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { r = new CheckResult(CheckStatus.Fail, Localization.L.T("check.error"), e.Message); }
            results[check.Id] = r;
            onResult(check, r);
        }
        return results;
    }

    /// <summary>Nothing failed and nothing warned; a skipped check (its subject absent) doesn't count.</summary>
    public static bool AllClear(IReadOnlyDictionary<string, CheckResult> results) =>
        results.Values.All(r => r.Status is CheckStatus.Pass or CheckStatus.Skip);
}
