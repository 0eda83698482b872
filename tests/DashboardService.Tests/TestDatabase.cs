using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Catalog.DatabaseSetup;

// The tests share one PostgreSQL cluster, and two auto-setups at once would race to create the role.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DashboardService.Tests;

/// <summary>
/// Databases on the throwaway PostgreSQL that tests/run.sh starts and names in TEST_DB_PORT
/// </summary>
internal static class TestDatabase
{
	public static int Port { get; } = int.Parse(Environment.GetEnvironmentVariable("TEST_DB_PORT") ?? "5432");

	[ModuleInitializer]
	internal static void UseProgramSwitches() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

	/// <summary>
	/// Creates a new, empty database through auto-setup
	/// </summary>
	public static async Task<string> CreateAsync(string prefix)
	{
		var name = prefix + Guid.NewGuid().ToString("N");
		Assert.True((await new DatabaseInitializer().TryAutoSetupAsync(name, Port)).Success);
		return DatabaseInitializer.BuildConnectionString(name, Port);
	}

	/// <summary>
	/// A loopback port that nothing listens on
	/// </summary>
	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}
