using System.Net.Security;
using System.Text.Json;
using Catalog.DatabaseSetup;
using Catalog.Dashboard;
using Catalog.Api;
using DashboardService;
using DashboardService.Data;
using Microsoft.EntityFrameworkCore;

public class Program
{
	private static async Task Main(string[] args)
	{
		// Preserve legacy "timestamp without time zone" semantics for all DateTime
		// columns. Without this, npgsql rejects DateTime (Unspecified) values
		// written to 'timestamp with time zone' columns.
		AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

		// Force invariant culture so DateTime.ToString(), string interpolation
		// with DateTime/double, and float parsing all round-trip correctly
		// regardless of the dashboard host's OS locale.
		System.Globalization.CultureInfo.DefaultThreadCurrentCulture =
			System.Globalization.CultureInfo.InvariantCulture;
		System.Globalization.CultureInfo.DefaultThreadCurrentUICulture =
			System.Globalization.CultureInfo.InvariantCulture;

		// --port= wins only when it parses as an integer. Otherwise the default is 61501 with
		// --dev and 61001 without, so "--port=abc" yields 61001.
		var port = args.FirstOrDefault(a => a.StartsWith("--port=")) is { } p
			&& int.TryParse(p.AsSpan("--port=".Length), out var parsedPort)
			? parsedPort
			: args.Contains("--dev") ? 61501 : 61001;
		var servicesPath = args.FirstOrDefault(a => a.StartsWith("--services-path="))?.Substring("--services-path=".Length)
			?? (args.Contains("--dev")
				? Path.Combine(AppContext.BaseDirectory, "services.d")
				: OperatingSystem.IsWindows()
					? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Catalog", "Dashboard", "services.d")
					: "/var/libexec/catalog/dashboard/services.d");
		// In dev mode the client build is resolved four directory levels above the base directory,
		// so the depth of the output folder matters.
		var webRoot = args.FirstOrDefault(a => a.StartsWith("--webroot=")) is { } wr
			? wr.Substring("--webroot=".Length)
			: args.Contains("--dev")
				? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "client", "build"))
				: Path.Combine(AppContext.BaseDirectory, "wwwroot");

		// Resolve log directory for the centralized log store
		string logDirectory;
		if (args.Contains("--dev"))
			logDirectory = Path.Combine(AppContext.BaseDirectory, "logs");
		else if (OperatingSystem.IsWindows())
			logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Catalog", "Logs");
		else
			logDirectory = "/var/log/catalog";

		// Redirect Console.Write* into a shared LogBuffer.
		// Capture the original stdout BEFORE installing LogWriter, because the
		// READY handshake below needs to bypass the filter entirely.
		var rawStdout = Console.Out;
		var logBuffer = new LogBuffer(10000);
		// Only Console.Out is replaced. Console.Error, which the exception middleware uses, still
		// writes to the original stream.
		Console.SetOut(new LogWriter(rawStdout, logBuffer));

		// Centralized log store: ring buffer (10K) + rotating files on disk
		var logStore = new LogStore(logDirectory, bufferCapacity: 10000, maxFileSize: 10 * 1024 * 1024, maxFiles: 3);

		// Database name depends on dev/prod mode.
		var dbName = args.Contains("--dev") ? "catalog_dashboard_dev" : "catalog_dashboard";
		// This is null when --db-port= is absent or is not an integer.
		var dbPort = args.FirstOrDefault(a => a.StartsWith("--db-port=")) is { } dbp
			&& int.TryParse(dbp.AsSpan("--db-port=".Length), out var parsedDbPort)
			? (int?)parsedDbPort
			: null;
		var connectionString = DatabaseInitializer.BuildConnectionString(dbName, dbPort);
		var dbInitializer = new DatabaseInitializer();

		SetupStatus setupStatus;

		// Step 1: Try connecting to existing database
		if (await dbInitializer.TryConnectAsync(connectionString))
		{
			setupStatus = new SetupStatus { State = SetupState.Connected, DatabaseName = dbName };
			Console.WriteLine($"[Dashboard] Database: connected to {dbName}");
		}
		else
		{
			// Step 2: Auto-setup - create database and role if missing
			Console.WriteLine($"[Dashboard] Database: cannot connect to {dbName}, attempting auto-setup...");
			var autoResult = await dbInitializer.TryAutoSetupAsync(dbName, dbPort);

			if (autoResult.Success)
			{
				setupStatus = new SetupStatus { State = SetupState.Connected, DatabaseName = dbName };
				Console.WriteLine($"[Dashboard] Database: auto-setup succeeded - {autoResult.Message}");
			}
			else
			{
				setupStatus = new SetupStatus { State = SetupState.NeedsSetup, Error = autoResult.Error, DatabaseName = dbName };
				Console.WriteLine($"[Dashboard] Database: auto-setup failed - {autoResult.Error}");
				// The dashboard keeps booting in NeedsSetup mode.
			}
		}

		// Step 3: Schema migrations - only if database is connected
		if (setupStatus.State == SetupState.Connected)
		{
			// Migration scripts are looked for beside the executable, then under the base
			// directory, then (off Windows) at the packaged path. If none exists, migrations are
			// skipped without any message.
			var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
			var migrationsDir = Path.Combine(exeDir, "db");
			if (!Directory.Exists(migrationsDir))
				migrationsDir = Path.Combine(AppContext.BaseDirectory, "db");
			// In RPM layout, db is under /var/libexec/.../dashboard/db
			if (!Directory.Exists(migrationsDir) && !OperatingSystem.IsWindows())
				migrationsDir = "/var/libexec/catalog/dashboard/db";
			if (Directory.Exists(migrationsDir))
			{
				Console.WriteLine($"[Dashboard] Database: checking schema migrations from {migrationsDir}...");
				var migrator = new SchemaMigrator();
				var migrateResult = await migrator.MigrateAsync(connectionString, migrationsDir);
				// A failed migration is only logged. The web host still starts.
				if (migrateResult.Success)
					Console.WriteLine($"[Dashboard] Database: {migrateResult.Message}");
				else
					Console.WriteLine($"[Dashboard] Database: schema migration failed - {migrateResult.Error}");
			}
		}

		var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = webRoot });

		// Override the default console logger: use the simple compact format
		// and filter to warnings and above.
		builder.Logging.ClearProviders();
		builder.Logging.AddSimpleConsole(options =>
		{
			options.SingleLine = true;
			options.TimestampFormat = null;
		});
		// Only warnings and above reach the console, so AuthService's LogInformation calls produce
		// no output.
		builder.Logging.SetMinimumLevel(LogLevel.Warning);

		// Configure CORS
		builder.Services.AddCors();

		// Create discovery instance
		var serviceDiscovery = new ServiceDiscovery(servicesPath);

		// Create WebSocket hub
		var wsHub = new DashboardWebSocketHub();
		wsHub.SetLogStore(logStore);

		// These instances are created before Build so Main keeps the same objects the container
		// hands out: wsHub for shutdown and logStore for disposal after Run.
		builder.Services.AddSingleton(serviceDiscovery);
		builder.Services.AddSingleton(wsHub);
		builder.Services.AddSingleton(logStore);
		builder.Services.AddSingleton(setupStatus);
		builder.Services.AddSingleton(new ApiSettings(args.Contains("--dev")));
		// Scoped to match DashboardDbContext lifetime - AuthService depends
		// on DashboardDbContext (Scoped), so AuthService itself must be
		// Scoped.
		builder.Services.AddScoped<AuthService>();

		// Configure HttpClient; in dev mode accept the dev host's certificate
		if (args.Contains("--dev"))
		{
			// Certificate errors are tolerated only for requests to the dev domain. Every other
			// host still needs a certificate with SslPolicyErrors.None.
			var devDomain = new ApiSettings(true).GetDomain();
			// The name "" is the default client name, so this configuration applies to the plain
			// HttpClient injected into AuthService.
			builder.Services.AddHttpClient("", client =>
			{
				client.DefaultRequestHeaders.UserAgent.ParseAdd("Catalog Dashboard Agent");
			}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
					errors == SslPolicyErrors.None || message.RequestUri?.Host == devDomain
			});
		}
		else
		{
			builder.Services.AddHttpClient("", client =>
			{
				client.DefaultRequestHeaders.UserAgent.ParseAdd("Catalog Dashboard Agent");
			});
		}

		// Register DbContext with Npgsql.
		builder.Services.AddDbContext<DashboardDbContext>(options =>
		{
			options.UseNpgsql(connectionString);
		}, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

		// Configure Kestrel port
		builder.WebHost.UseUrls($"http://localhost:{port}");

		var app = builder.Build();

		// Global exception logging - catch unhandled exceptions and response 500
		app.Use(async (ctx, next) =>
		{
			// This is registered first, so it wraps every later middleware and endpoint. The error
			// goes to Console.Error, and the exception message is returned in the JSON body.
			try
			{
				await next(ctx);
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine($"[ERROR] Unhandled exception in {ctx.Request.Method} {ctx.Request.Path}");
				Console.Error.WriteLine($"[ERROR] {exception.GetType().Name}: {exception.Message}");
				ctx.Response.StatusCode = 500;
				ctx.Response.ContentType = "application/json";
				await ctx.Response.WriteAsJsonAsync(new { error = exception.Message });
			}
		});

		// Configure middleware
		// Cross-origin requests are accepted only from pages served on this
		// machine (e.g. a local client dev server on another port).
		app.UseCors(policy =>
		{
			policy.SetIsOriginAllowed(origin =>
					Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
				.AllowAnyMethod()
				.AllowAnyHeader();
		});

		// UseWebSockets must come before the /ws map. UseDefaultFiles must precede UseStaticFiles
		// so that "/" is rewritten to index.html before files are served.
		app.UseWebSockets();
		app.UseDefaultFiles();
		app.UseStaticFiles();

		// Configure endpoints
		app.MapDashboardEndpoints();

		// WebSocket endpoint
		app.Map("/ws", async (HttpContext context, DashboardWebSocketHub hub) =>
		{
			if (context.WebSockets.IsWebSocketRequest)
			{
				var webSocket = await context.WebSockets.AcceptWebSocketAsync();
				await hub.HandleConnectionAsync(webSocket, context.RequestAborted);
			}
			else
			{
				// Plain HTTP requests to /ws get 400 instead of the SPA fallback.
				context.Response.StatusCode = 400;
			}
		});

		// SPA fallback - serve index.html for any non-API request
		// that doesn't match a static file (React Router handles routing client-side)
		app.MapFallbackToFile("index.html");

		// Ensure WebSocket connections close cleanly on shutdown
		app.Lifetime.ApplicationStopping.Register(() =>
		{
			wsHub.CloseAllAsync();
		});

		// Readiness handshake: write directly to the pre-wrap stdout
		// so the LogWriter filter can't swallow the signal. Must happen
		// before app.Run(), which blocks.
		rawStdout.WriteLine($"READY:{port}");
		// The flush pushes the line, e.g. READY:61001, out of the buffer before Run blocks.
		rawStdout.Flush();

		// Emit startup log messages via Console.WriteLine; they go through LogBuffer.
		Console.WriteLine($"[Dashboard] Log directory: {logDirectory}");
		Console.WriteLine($"[Dashboard] Centralized log store ready (ring: 10K entries, files: {logDirectory})");

		app.Run();
		// This is reached only after Run returns at shutdown, so the log store is disposed once
		// the host has stopped.
		await logStore.DisposeAsync();
	}
}
