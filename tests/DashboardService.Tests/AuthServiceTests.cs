/*
 * Tests AuthService against a real PostgreSQL database migrated from the db folder. The account
 * API is replaced by AccountApiDouble, so each test picks the JSON answer, or a null answer that
 * fails as an unreachable server. All tests share one database, and each starts by emptying the
 * Credentials table.
 */
using Catalog.DatabaseSetup;
using DashboardService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace DashboardService.Tests;

public class AuthServiceTests
{
	/// <summary>
	/// A successful login answer. The tests expect datacenterID 1 to come back as the code "nl".
	/// </summary>
	private const string Signed = """{"token":"tok","tokenTtl":3600,"refreshToken":"r1","user":{"personID":1001,"name":"alice","datacenterID":1}}""";
	/// <summary>
	/// Static and lazy, so the database is created and migrated once for the whole class, not once
	/// per test.
	/// </summary>
	private static readonly Lazy<Task<string>> Database = new(async () =>
	{
		var connectionString = await TestDatabase.CreateAsync("auth_");
		Assert.True((await new SchemaMigrator().MigrateAsync(connectionString, Path.Combine(AppContext.BaseDirectory, "db"))).Success);
		return connectionString;
	});
	private DashboardDbContext _db = null!;

	private async Task<AuthService> CreateAsync(Func<HttpRequestMessage, string?> accountApi)
	{
		_db = new DashboardDbContext(new DbContextOptionsBuilder<DashboardDbContext>().UseNpgsql(await Database.Value).Options);
		// The database is shared, so stale rows from an earlier test are removed before every
		// test.
		await _db.Credentials.ExecuteDeleteAsync();
		return new AuthService(_db, new HttpClient(new AccountApiDouble(accountApi)), new ApiSettings(true), NullLogger<AuthService>.Instance);
	}

	[Fact]
	public async Task LoginSavesTheCredential()
	{
		Uri? called = null;
		var auth = await CreateAsync(request => { called = request.RequestUri; return Signed; });

		Assert.Equal(new LoginResult(true, "alice", "nl", null), await auth.LoginAsync("alice", "secret"));
		Assert.Equal("https://localhost.gamehub.example/auth/desktop/login", called!.ToString());
		var credential = Assert.Single(await _db.Credentials.AsNoTracking().ToListAsync());
		Assert.Equal(("tok", "r1", 1001L, "alice", "nl"), (credential.AccessToken, credential.RefreshToken, credential.PersonID, credential.Username, credential.DatacenterCode));

		(await _db.Credentials.SingleAsync()).RefreshToken = "stale";
		await _db.SaveChangesAsync();
		await auth.LoginAsync("alice", "secret");
		Assert.Equal("r1", (await _db.Credentials.AsNoTracking().SingleAsync()).RefreshToken);
	}

	[Fact]
	public async Task StatusIsSignedInUntilTheTokenExpires()
	{
		var auth = await CreateAsync(_ => Signed);
		Assert.Equal(new AuthStatus(false, null, null), await auth.GetStatusAsync());
		await auth.LoginAsync("alice", "secret");
		Assert.Equal(new AuthStatus(true, "alice", "nl"), await auth.GetStatusAsync());

		(await _db.Credentials.SingleAsync()).TokenExpiresAt = DateTime.UtcNow.AddSeconds(-1);
		// Moving the expiry one second into the past makes the status report signed out, although
		// the row is still there.
		await _db.SaveChangesAsync();
		Assert.Equal(new AuthStatus(false, null, null), await auth.GetStatusAsync());
	}

	[Fact]
	public async Task LogoutRemovesTheCredential()
	{
		var auth = await CreateAsync(_ => Signed);
		await auth.LoginAsync("alice", "secret");
		await auth.LogoutAsync();
		Assert.Empty(await _db.Credentials.ToListAsync());
	}

	[Fact]
	public async Task AccessTokenIsRefreshedWithinAMinuteOfExpiry()
	{
		string? refreshBody = null;
		var auth = await CreateAsync(request =>
		{
			Assert.Equal("https://localhost.gamehub.example/auth/refresh", request.RequestUri!.ToString());
			refreshBody = request.Content!.ReadAsStringAsync().Result;
			return """{"accessToken":"new","expiresAt":"2030-01-01T00:00:00Z"}""";
		});
		// This token expires in two minutes, which is outside the one-minute window, so the old
		// token is returned and no refresh request is sent.
		var credential = new Credential { DatacenterCode = "nl", AccessToken = "old", RefreshToken = "r1", TokenExpiresAt = DateTime.UtcNow.AddMinutes(2) };
		_db.Credentials.Add(credential);
		await _db.SaveChangesAsync();
		Assert.Equal("old", await auth.GetAccessTokenAsync());
		Assert.Null(refreshBody);

		// Fifty seconds left is inside the window. The refresh posts {"refresh_token":"r1"},
		// returns the new token and stores the new expiry of 2030-01-01.
		credential.TokenExpiresAt = DateTime.UtcNow.AddSeconds(50);
		await _db.SaveChangesAsync();
		Assert.Equal("new", await auth.GetAccessTokenAsync());
		Assert.Equal("""{"refresh_token":"r1"}""", refreshBody);
		Assert.Equal(new DateTime(2030, 1, 1), (await _db.Credentials.AsNoTracking().SingleAsync()).TokenExpiresAt);

		// With no refresh token and an expiry of now, no refresh is possible and the test expects
		// null, not the old token.
		credential.RefreshToken = null;
		credential.TokenExpiresAt = DateTime.UtcNow;
		await _db.SaveChangesAsync();
		Assert.Null(await auth.GetAccessTokenAsync());
	}

	/// <summary>
	/// When several error flags are set, the first one in this order decides the message:
	/// wrongEmail, wrongPassword, lockedForMinutes, notActivated, goTo. An empty error gives "Login
	/// failed". A missing user or an empty token is an invalid response. Datacenter id 2 is
	/// unknown. A null answer makes the double throw "Connection refused", which is reported after
	/// "Could not connect to server:".
	/// </summary>
	[Theory]
	[InlineData("""{"error":{"wrongEmail":true,"wrongPassword":true}}""", "User not found")]
	[InlineData("""{"error":{"wrongPassword":true,"lockedForMinutes":15}}""", "Wrong password")]
	[InlineData("""{"error":{"lockedForMinutes":15,"notActivated":true}}""", "Account locked for 15 minutes")]
	[InlineData("""{"error":{"notActivated":true,"goTo":"de"}}""", "Account not activated")]
	[InlineData("""{"error":{"goTo":"de"}}""", "Please login to datacenter de")]
	[InlineData("""{"error":{}}""", "Login failed")]
	[InlineData("""{"token":"tok","tokenTtl":60}""", "Invalid server response")]
	[InlineData("""{"token":"","tokenTtl":60,"user":{"personID":1,"name":"a","datacenterID":1}}""", "Invalid server response")]
	[InlineData("""{"token":"tok","tokenTtl":60,"user":{"personID":1,"name":"a","datacenterID":2}}""", "Login failed: Unknown datacenter id: 2")]
	[InlineData(null, "Could not connect to server: Connection refused")]
	public async Task FailedLoginGivesItsMessageAndSavesNothing(string? answer, string error)
	{
		var auth = await CreateAsync(_ => answer);
		Assert.Equal(new LoginResult(false, null, null, error), await auth.LoginAsync("alice", "secret"));
		// A failed login leaves no credential row behind.
		Assert.Empty(await _db.Credentials.ToListAsync());
	}
}
