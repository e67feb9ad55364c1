/*
 * Nested result types: a fleet summary with issues, devices and a label, an import outcome, and a
 * direction enum.
 */
namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    public sealed partial record FleetDto(
        string Summary,
        IReadOnlyList<FleetIssueDto> Issues,
        IReadOnlyList<FleetDeviceDto> Devices,
        string OtherGpuLabel);

    /// <summary>
    /// Last is nullable; Errors is a list of string pairs, so unlike a dictionary it can repeat
    /// keys.
    /// </summary>
    public sealed record ImportResult(
        string? Last,
        IReadOnlyList<KeyValuePair<string, string>> Errors);

    public enum Better
    {
        /// <summary>
        /// Zero makes None the default for an unset Better.
        /// </summary>
        None = 0,
        Higher = 1,
        Lower = 2,
    }
}
