namespace DashboardService;

/// <summary>
/// Outcome of a sign-in: the user and datacenter on success, else the error message
/// </summary>
public record LoginResult(bool Success, string? Username, string? DatacenterCode, string? Error);
