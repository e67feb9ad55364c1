using System.Text.Json;

namespace Link.Backend.Services;

/// <summary>The on-disk mirror of the analytics identity, stored as JSON:
/// <list type="bullet">
///   <item><c>FirstVersion</c> is the build the user first opened Link on. <c>null</c> means "unknown".</item>
///   <item><c>FirstSeenUtc</c> is the time of the first recorded launch.</item>
///   <item><c>GlassesSeen</c> is the list of brand names observed over the user's lifetime.</item>
/// </list>
/// A missing or unreadable file loads as an empty state; write failures are ignored.</summary>
public sealed record AnalyticsState(string? FirstVersion, DateTime? FirstSeenUtc, string[] GlassesSeen, string? DeviceSig = null)
{
	public static AnalyticsState Load(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				// A file holding the JSON literal null deserializes to null and falls through to
				// the empty state.
				AnalyticsState? fromDisk = JsonSerializer.Deserialize<AnalyticsState>(File.ReadAllText(path));
				// System.Text.Json leaves GlassesSeen null when the key is absent or null in the
				// file, despite the non-nullable type; normalizing here lets callers use the array
				// without null checks.
				if (fromDisk is not null) return fromDisk with { GlassesSeen = fromDisk.GlassesSeen ?? Array.Empty<string>() };
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
		// Reached for a missing file, a read or parse error, or null JSON.
		return new AnalyticsState(null, null, Array.Empty<string>());
	}

	public void Save(string path)
	{
		try
		{
			// Creates the parent folder on first save, since WriteAllText does not.
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, JsonSerializer.Serialize(this));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
