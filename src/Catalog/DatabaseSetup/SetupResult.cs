namespace Catalog.DatabaseSetup;

/// <summary>
/// Outcome of an auto-setup or a schema migration: a message on success, else the error
/// </summary>
public record SetupResult(bool Success, string? Message, string? Error);
