namespace Catalog.Dashboard;

/// <summary>
/// One entry of the central log store
/// </summary>
public record LogEntry(DateTime Timestamp, string Source, string Level, string Message);
