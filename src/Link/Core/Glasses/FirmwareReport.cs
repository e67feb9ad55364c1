namespace Link.Core.Glasses;

/// Which update results go to the firmware cloud, in what shape, and where.
public static class FirmwareReport {
	/// Developer builds report as "test" so their results stay apart from the field's.
	public static string Mode(bool developerBuild) => developerBuild ? "test" : "live";

	/// <summary>
	/// The report URLs: the report host, then the list hosts; the host that answered the last list
	/// goes first. Empty without keys, which means no reporting.
	/// </summary>
	public static IReadOnlyList<string> Hosts(string mode, string? lastAnsweringHost) {
		var keys = FirmwareCloudKeys.Load();
		if (keys == null) return [];
		var hosts = new List<string>();
		if (lastAnsweringHost != null) hosts.Add(lastAnsweringHost.TrimEnd('/'));
		if (keys.Report != null) hosts.Add(keys.Report.Host);
		hosts.AddRange(keys.Hosts);
		return hosts.Distinct(StringComparer.OrdinalIgnoreCase).Select(h => $"{h}/reports?mode={mode}").ToList();
	}

	/// A developer's own images are not reported; everything else is.
	public static FirmwareCloudClient.ReportItem? Build(FirmwareHistoryEntry entry, string? fromDp, string appVersion) =>
		entry.Source == "local" ? null
			: new(entry.Pid, entry.From, entry.Target, fromDp, entry.TargetDp, entry.Source, entry.Step, entry.Result,
				entry.Detail, entry.Seconds, appVersion, entry.Utc);
}
