namespace Link.Core.Hosts;

/// <summary>The PC's hardware as reports and analytics describe it.</summary>
public sealed record DeviceInfo(IReadOnlyList<GpuInfo> Gpus, long TotalMemoryBytes, string Cpu, string OsBuild);

public sealed record GpuInfo(string Name, string? DriverVersion);
