namespace Link.Backend.Rpc;

/// <summary>A single value on the wire: <c>{"Value": …}</c>.</summary>
public sealed record ValueDto<T>(T Value);
