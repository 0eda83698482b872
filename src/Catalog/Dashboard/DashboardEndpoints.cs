/*
 * Maps the dashboard's /api routes onto handlers whose service parameters are supplied by the
 * host: setup status, sign-in through AuthService, the discovered service descriptors, and the
 * central log store.
 */
using Catalog.DatabaseSetup;
using DashboardService;

namespace Catalog.Dashboard;

/// <summary>
/// The dashboard's /api routes
/// </summary>
public static class DashboardEndpoints
{
	/// <summary>
	/// Maps every /api route of the dashboard
	/// </summary>
	public static void MapDashboardEndpoints(this IEndpointRouteBuilder app)
	{
		app.MapGet("/api/setup/status", (SetupStatus status) => status);

		app.MapPost("/api/auth/login", (LoginRequest request, AuthService auth) => auth.LoginAsync(request.Username, request.Password));
		app.MapGet("/api/auth/status", (AuthService auth) => auth.GetStatusAsync());
		app.MapPost("/api/auth/logout", (AuthService auth) => auth.LogoutAsync());

		app.MapGet("/api/services", (ServiceDiscovery discovery) => discovery.GetServices());

		// Only the Source, Level and Message of the posted LogEntry are used. Append stamps its
		// own UTC time, so a posted Timestamp is ignored, and the stored entry is what the route
		// returns.
		app.MapPost("/api/logs", (LogEntry entry, LogStore store) => store.Append(entry.Source, entry.Level, entry.Message));
		app.MapGet("/api/logs", (LogStore store) => store.GetRecent());
	}
}
