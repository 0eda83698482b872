namespace DashboardService;

/// <summary>
/// Whether a user is signed in with an unexpired token, and who
/// </summary>
public record AuthStatus(bool IsAuthenticated, string? Username, string? DatacenterCode);
