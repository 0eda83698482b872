/*
 * Starts the built DashboardService.dll as a child dotnet process with --dev, a free port, a
 * database port and a services folder. It collects standard output until the line READY:port, then
 * polls until that port accepts TCP connections, all within one 60-second timeout. Disposing kills
 * the whole process tree and waits for it to exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DashboardService.Tests;

/// <summary>
/// The built program, started as a user starts it with --dev, on a free port
/// </summary>
internal sealed class Dashboard : IAsyncDisposable
{
	/// <summary>
	/// Five folders above the test binaries' folder.
	/// </summary>
	public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
	public static readonly string ProgramDirectory = Path.Combine(RepositoryRoot, "src/bin/Debug/net10.0");

	public Process Process { get; }
	public int Port { get; }
	public HttpClient Client { get; }

	/// <summary>
	/// What the program printed before READY
	/// </summary>
	public List<string> Output { get; } = [];

	private Dashboard(Process process, int port)
	{
		Process = process;
		Port = port;
		Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}") };
	}

	public static async Task<Dashboard> StartAsync(int dbPort, string servicesPath)
	{
		var port = TestDatabase.FreePort();
		var process = Process.Start(new ProcessStartInfo("dotnet")
		{
			ArgumentList = { Path.Combine(ProgramDirectory, "DashboardService.dll"), "--dev", $"--port={port}", $"--db-port={dbPort}", $"--services-path={servicesPath}" },
			RedirectStandardOutput = true
		})!;
		var dashboard = new Dashboard(process, port);
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
		string? line;
		// A null line means the process ended before READY, so the output read so far goes into
		// the exception.
		while ((line = await process.StandardOutput.ReadLineAsync(timeout.Token)) != $"READY:{port}")
			dashboard.Output.Add(line ?? throw new InvalidOperationException("ended before READY: " + string.Join('\n', dashboard.Output)));
		// Drains the rest of the output so the child can't block on a full redirected pipe.
		_ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

		// READY is printed just before the host starts listening, so wait for the port.
		while (true)
		{
			try
			{
				using var probe = new TcpClient();
				await probe.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
				return dashboard;
			}
			catch (SocketException)
			{
				await Task.Delay(100, timeout.Token);
			}
		}
	}

	public async ValueTask DisposeAsync()
	{
		if (!Process.HasExited)
			Process.Kill(true);
		await Process.WaitForExitAsync();
	}
}
