namespace Link.Core.Updates;

/// <summary>A downloaded package is not the one the manifest describes (size or SHA-256).</summary>
public sealed class UpdateIntegrityException(string message) : Exception(message);
