/*
 * Starts the dashboard program through Dashboard.StartAsync and checks it over HTTP and a
 * WebSocket. Each test gets the test PostgreSQL port, or a free port that nothing answers on, plus
 * its own temporary services folder. The tests cover the database state at startup, serving the
 * client build with a fallback for unknown routes, listing service descriptors, and posted logs.
 * For the logs they check that entries are kept, written to a file, pushed to sockets, and that
 * the sockets close cleanly on SIGTERM.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace DashboardService.Tests;

public class ProgramTests
{
	/// <summary>
	/// xUnit builds a new class instance for each test, so each test gets its own empty services
	/// directory, which is never deleted here.
	/// </summary>
	private readonly string _services = Directory.CreateTempSubdirectory().FullName;

	[Fact]
	public async Task StartsConnectedAndServesTheClientBuild()
	{
		// In --dev the web root is client/build four folders above the program; a test page stands in for an unbuilt client.
		var index = Path.Combine(Dashboard.RepositoryRoot, "client", "build", "index.html");
		// The page is only created, and later deleted, when no build exists, so a real client
		// build is left untouched.
		var madeIndex = !File.Exists(index);
		if (madeIndex)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(index)!);
			await File.WriteAllTextAsync(index, "<p>client</p>");
		}
		try
		{
			await using var dashboard = await Dashboard.StartAsync(TestDatabase.Port, _services);

			// Either message passes, since a database left with the schema by an earlier run
			// reports up to date instead of applying.
			Assert.Contains(dashboard.Output, line => line.StartsWith("[Dashboard] Database: applied") || line.EndsWith("schema is up to date"));
			var status = await dashboard.Client.GetFromJsonAsync<JsonElement>("/api/setup/status");
			Assert.Equal(("Connected", "catalog_dashboard_dev"), (status.GetProperty("state").GetString(), status.GetProperty("databaseName").GetString()));
			var page = await File.ReadAllTextAsync(index);
			Assert.Equal(page, await dashboard.Client.GetStringAsync("/"));
			// An unknown route gets the same page, so client-side routes fall back to index.html.
			Assert.Equal(page, await dashboard.Client.GetStringAsync("/any/route"));
			// A plain GET without the WebSocket upgrade handshake is answered 400 rather than with
			// the page.
			Assert.Equal(HttpStatusCode.BadRequest, (await dashboard.Client.GetAsync("/ws")).StatusCode);
		}
		finally
		{
			if (madeIndex)
				File.Delete(index);
		}
	}

	[Fact]
	public async Task StartsInNeedsSetupWhenNoDatabaseAnswers()
	{
		// FreePort stops its listener before returning, so the connection attempt fails and the
		// error text must be filled in.
		await using var dashboard = await Dashboard.StartAsync(TestDatabase.FreePort(), _services);

		var status = await dashboard.Client.GetFromJsonAsync<JsonElement>("/api/setup/status");
		Assert.Equal("NeedsSetup", status.GetProperty("state").GetString());
		Assert.False(string.IsNullOrEmpty(status.GetProperty("error").GetString()));
	}

	[Fact]
	public async Task ListsTheServiceDescriptors()
	{
		// b.json is written first, so the expected order shows the listing goes by file name, and
		// each file's JSON comes back as written.
		await File.WriteAllTextAsync(Path.Combine(_services, "b.json"), """{"name":"second"}""");
		await File.WriteAllTextAsync(Path.Combine(_services, "a.json"), """{"name":"first","port":5000}""");
		await using var dashboard = await Dashboard.StartAsync(TestDatabase.Port, _services);

		Assert.Equal("""[{"name":"first","port":5000},{"name":"second"}]""", await dashboard.Client.GetStringAsync("/api/services"));
	}

	[Fact]
	public async Task PostedLogsAreKeptWrittenAndSentToSocketsThatCloseOnShutdown()
	{
		await using var dashboard = await Dashboard.StartAsync(TestDatabase.Port, _services);
		using var socket = new ClientWebSocket();
		await socket.ConnectAsync(new Uri($"ws://localhost:{dashboard.Port}/ws"), CancellationToken.None);
		var marker = Guid.NewGuid().ToString();

		await dashboard.Client.PostAsJsonAsync("/api/logs", new { source = "test", level = "info", message = marker + " one" });
		await dashboard.Client.PostAsJsonAsync("/api/logs", new { source = "test", level = "warn", message = marker + " two" });

		// Filtering on the marker ignores entries written by the program itself.
		var recent = (await dashboard.Client.GetFromJsonAsync<JsonElement[]>("/api/logs"))!.Select(e => e.GetProperty("message").GetString());
		Assert.Equal(new[] { marker + " one", marker + " two" }, recent.Where(m => m!.StartsWith(marker)));
		// The log file lives under the program's directory and outlasts runs, hence Contains
		// rather than Equal.
		var file = await File.ReadAllTextAsync(Path.Combine(Dashboard.ProgramDirectory, "logs", "dashboard.log"));
		Assert.Contains(marker + " two", file);

		var buffer = new byte[4096];
		// The first frame, read into at most 4096 bytes, must hold the first posted entry.
		var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
		Assert.Contains(marker + " one", Encoding.UTF8.GetString(buffer, 0, received.Count));

		// SIGTERM is sent with the kill command, which needs a Unix-like host.
		Process.Start("kill", $"-TERM {dashboard.Process.Id}").WaitForExit();
		// Later frames, such as the second entry, are skipped until the server's close frame
		// arrives.
		while (received.MessageType != WebSocketMessageType.Close)
			received = await socket.ReceiveAsync(buffer, CancellationToken.None);
		Assert.Equal(WebSocketCloseStatus.NormalClosure, received.CloseStatus);
		await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
		// The process has 20 seconds to exit before the token cancels the wait.
		await dashboard.Process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
	}
}
