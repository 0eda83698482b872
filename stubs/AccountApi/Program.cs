// Stand-in for the external account API, which can't be reached here. It is not the real
// service: it signs in the accounts of users.json beside it and answers as the dashboard expects.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AccountApi;

const string Datacenter = "nl";
const byte DatacenterId = 1;
const int TokenTtl = 3600;
const int MaxWrongPasswords = 3;
const int LockMinutes = 15;

var users = JsonSerializer.Deserialize<List<AccountUser>>(
	File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), JsonSerializerOptions.Web)!;
var wrongPasswords = new ConcurrentDictionary<string, int>();
var lockedUntil = new ConcurrentDictionary<string, DateTime>();
var refreshTokens = new ConcurrentDictionary<string, AccountUser>();

// A self-signed certificate, made at each start.
using var key = RSA.Create(2048);
var certificate = new CertificateRequest("CN=localhost.gamehub.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
	.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

app.MapPost("/auth/desktop/login", (JsonElement body) =>
{
	var login = body.GetProperty("emailOrUsername").GetString();
	var user = users.FirstOrDefault(u => u.Username == login || u.Email == login);
	if (user == null)
		return Results.Json(new { error = new { wrongEmail = true } });

	if (lockedUntil.TryGetValue(user.Username, out var until) && until > DateTime.UtcNow)
		return Results.Json(new { error = new { lockedForMinutes = (int)Math.Ceiling((until - DateTime.UtcNow).TotalMinutes) } });

	if (body.GetProperty("password").GetString() != user.Password)
	{
		if (wrongPasswords.AddOrUpdate(user.Username, 1, (_, count) => count + 1) < MaxWrongPasswords)
			return Results.Json(new { error = new { wrongPassword = true } });
		wrongPasswords.TryRemove(user.Username, out _);
		lockedUntil[user.Username] = DateTime.UtcNow.AddMinutes(LockMinutes);
		return Results.Json(new { error = new { lockedForMinutes = LockMinutes } });
	}
	wrongPasswords.TryRemove(user.Username, out _);

	if (!user.Activated)
		return Results.Json(new { error = new { notActivated = true } });
	if (user.Datacenter != Datacenter)
		return Results.Json(new { error = new { goTo = user.Datacenter } });

	var refreshToken = NewToken();
	refreshTokens[refreshToken] = user;
	return Results.Json(new
	{
		token = NewToken(),
		tokenTtl = TokenTtl,
		refreshToken,
		user = new { personID = user.PersonId, name = user.Username, datacenterID = DatacenterId }
	});
});

app.MapPost("/auth/refresh", (JsonElement body) =>
	body.TryGetProperty("refresh_token", out var token) && refreshTokens.ContainsKey(token.GetString() ?? "")
		? Results.Json(new { accessToken = NewToken(), expiresAt = DateTime.UtcNow.AddSeconds(TokenTtl) })
		: Results.Unauthorized());

app.Run();
