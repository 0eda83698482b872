/*
 * Signs a desktop user in against the external account API, keeps the returned tokens in the first
 * row of the Credentials table, and hands out a current access token to callers. LoginAsync posts
 * to the URL from ApiSettings, turns the API's error flags into messages, and either overwrites
 * the stored row or adds one. The status, credential and token methods all read that same first
 * row. GetAccessTokenAsync calls RefreshTokenAsync when the token is close to expiry. Login
 * failures come back as LoginResult messages rather than exceptions.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using DashboardService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Catalog.Api;

namespace DashboardService;

/// <summary>
/// Authentication service that calls the external account API
/// </summary>
public class AuthService
{
	private readonly DashboardDbContext _db;
	private readonly HttpClient _httpClient;
	private readonly ApiSettings _apiSettings;
	private readonly ILogger<AuthService> _logger;

	public AuthService(
		DashboardDbContext db,
		HttpClient httpClient,
		ApiSettings apiSettings,
		ILogger<AuthService> logger)
	{
		_db = db;
		_httpClient = httpClient;
		_apiSettings = apiSettings;
		_logger = logger;
	}

	/// <summary>
	/// Performs login by calling the external API and storing credentials
	/// </summary>
	public async Task<LoginResult> LoginAsync(string username, string password)
	{
		try
		{
			var url = _apiSettings.GetLoginUrl();
			var response = await _httpClient.PostAsJsonAsync(url, new TerminalLoginRequest
			{
				EmailOrUsername = username,
				Password = password
			});

			// The body is read before the status check so that it can be logged on failure and
			// deserialized on success.
			var responseBody = await response.Content.ReadAsStringAsync();

			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("Login failed: {StatusCode} - {Body}", response.StatusCode, responseBody);
				return new LoginResult(false, null, null, $"Login failed: {response.StatusCode}");
			}

			// A JSON body of null gives null here. Malformed JSON throws, and the general catch
			// turns that into a "Login failed: ..." result.
			var loginResponse = JsonSerializer.Deserialize<TerminalLoginResponse>(responseBody, CatalogJsonOptions.Default);

			if (loginResponse == null)
			{
				return new LoginResult(false, null, null, "Invalid server response");
			}

			// Check for API errors
			if (loginResponse.Error != null)
			{
				// The flags are checked in this fixed order and the first match wins. If both
				// WrongEmail and WrongPassword are true, the result is "User not found".
				if (loginResponse.Error.WrongEmail == true)
					return new LoginResult(false, null, null, "User not found");
				if (loginResponse.Error.WrongPassword == true)
					return new LoginResult(false, null, null, "Wrong password");
				if (loginResponse.Error.LockedForMinutes != null)
					return new LoginResult(false, null, null, $"Account locked for {loginResponse.Error.LockedForMinutes} minutes");
				if (loginResponse.Error.NotActivated == true)
					return new LoginResult(false, null, null, "Account not activated");
				if (loginResponse.Error.GoTo != null)
					return new LoginResult(false, null, null, $"Please login to datacenter {loginResponse.Error.GoTo}");
				return new LoginResult(false, null, null, "Login failed");
			}

			// A response with no error can still lack a user or token. It is then treated as
			// invalid rather than stored.
			if (loginResponse.User == null || string.IsNullOrEmpty(loginResponse.Token))
			{
				return new LoginResult(false, null, null, "Invalid server response");
			}

			// Calculate token expiration
			var tokenExpiresAt = DateTime.UtcNow.AddSeconds(loginResponse.TokenTtl);

			// Determine datacenter code from DatacenterId
			var datacenterCode = GetDatacenterCode(loginResponse.User.DatacenterID);

			// Save credentials to database
			var credential = await _db.Credentials.FirstOrDefaultAsync();
			// Only one credential row is kept. An existing first row is overwritten in place, so a
			// new login replaces the previous user's tokens instead of adding a second row.
			if (credential == null)
			{
				credential = new Credential
				{
					DatacenterCode = datacenterCode,
					AccessToken = loginResponse.Token,
					RefreshToken = loginResponse.RefreshToken,
					TokenExpiresAt = tokenExpiresAt,
					UserID = (int)loginResponse.User.PersonID,
					PersonID = loginResponse.User.PersonID,
					Username = loginResponse.User.Name
				};
				_db.Credentials.Add(credential);
			}
			else
			{
				credential.DatacenterCode = datacenterCode;
				credential.AccessToken = loginResponse.Token;
				credential.RefreshToken = loginResponse.RefreshToken;
				credential.TokenExpiresAt = tokenExpiresAt;
				credential.UserID = (int)loginResponse.User.PersonID;
				credential.PersonID = loginResponse.User.PersonID;
				credential.Username = loginResponse.User.Name;
				credential.UpdatedAt = DateTime.UtcNow;
			}

			// Nothing is persisted until this call. If GetDatacenterCode throws for an unknown id,
			// that happens before the database is touched.
			await _db.SaveChangesAsync();

			_logger.LogInformation("User {UserName} logged in (datacenter: {Datacenter})",
				loginResponse.User.Name, datacenterCode);

			return new LoginResult(true, loginResponse.User.Name, datacenterCode, null);
		}
		catch (HttpRequestException ex)
		{
			// This clause comes before the general catch so that network failures get their own
			// message.
			_logger.LogWarning("Auth: network error - {Message}", ex.Message);
			return new LoginResult(false, null, null, "Could not connect to server: " + ex.Message);
		}
		catch (Exception ex)
		{
			_logger.LogWarning("Auth: {Message}", ex.Message);
			return new LoginResult(false, null, null, "Login failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Gets the current authentication status
	/// </summary>
	public async Task<AuthStatus> GetStatusAsync()
	{
		var credential = await _db.Credentials.FirstOrDefaultAsync();

		if (credential == null)
		{
			return new AuthStatus(false, null, null);
		}

		// Check if token is valid
		if (string.IsNullOrEmpty(credential.AccessToken))
		{
			return new AuthStatus(false, null, null);
		}

		// Check if token is expired
		if (credential.TokenExpiresAt.HasValue &&
			credential.TokenExpiresAt.Value <= DateTime.UtcNow)
		{
			// A null TokenExpiresAt skips the expiry check, so a non-empty token with no expiry is
			// reported as logged in.
			return new AuthStatus(false, null, null);
		}

		return new AuthStatus(true, credential.Username, credential.DatacenterCode);
	}

	/// <summary>
	/// Performs logout by clearing stored credentials
	/// </summary>
	public async Task LogoutAsync()
	{
		// All rows are deleted, not just the first one that the other methods read.
		var credentials = await _db.Credentials.ToListAsync();
		_db.Credentials.RemoveRange(credentials);
		await _db.SaveChangesAsync();

		_logger.LogInformation("User logged out");
	}

	/// <summary>
	/// Gets the stored credential
	/// </summary>
	public async Task<Credential?> GetCredentialAsync()
	{
		return await _db.Credentials.FirstOrDefaultAsync();
	}

	/// <summary>
	/// Gets a valid access token, refreshing if needed
	/// </summary>
	public async Task<string?> GetAccessTokenAsync()
	{
		var credential = await _db.Credentials.FirstOrDefaultAsync();

		if (credential == null)
		{
			return null;
		}

		// Check if token is still valid
		if (credential.TokenExpiresAt.HasValue &&
			credential.TokenExpiresAt.Value > DateTime.UtcNow.AddMinutes(1) &&
			!string.IsNullOrEmpty(credential.AccessToken))
		{
			// The token is returned only if it expires more than one minute from now. A token
			// expiring in 30 seconds, or one with no expiry, goes to refresh instead.
			return credential.AccessToken;
		}

		// Try to refresh the token
		var refreshed = await RefreshTokenAsync(credential);
		if (refreshed)
		{
			// The row is re-read from the database after RefreshTokenAsync has saved it, and the
			// token is returned from the reloaded entity.
			await _db.Entry(credential).ReloadAsync();
			return credential.AccessToken;
		}

		return null;
	}

	/// <summary>
	/// Refreshes the access token using the refresh token
	/// </summary>
	private async Task<bool> RefreshTokenAsync(Credential credential)
	{
		// Without a refresh token no request is made, and GetAccessTokenAsync returns null.
		if (string.IsNullOrEmpty(credential.RefreshToken))
		{
			return false;
		}

		try
		{
			// The refresh URL is built from the stored datacenter code. In dev mode GetDomain
			// ignores it and uses the dev domain.
			var url = _apiSettings.GetRefreshUrl(credential.DatacenterCode);
			var response = await _httpClient.PostAsJsonAsync(url, new
			{
				refresh_token = credential.RefreshToken
			});

			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("Token refresh failed: {StatusCode}", response.StatusCode);
				return false;
			}

			var refreshResponse = await response.Content.ReadFromJsonAsync<ExternalRefreshResponse>(CatalogJsonOptions.Default);
			if (refreshResponse == null)
			{
				return false;
			}

			credential.AccessToken = refreshResponse.AccessToken;
			// ExpiresAt from the refresh response is stored as an absolute time, whereas login
			// computes the expiry from a TTL in seconds.
			credential.TokenExpiresAt = refreshResponse.ExpiresAt;
			credential.UpdatedAt = DateTime.UtcNow;
			await _db.SaveChangesAsync();

			_logger.LogInformation("Access token refreshed");
			return true;
		}
		catch (Exception ex)
		{
			// Every failure, network errors included, is logged and reported as false, so the
			// caller gets a null token instead of an exception.
			_logger.LogError(ex, "Error refreshing token");
			return false;
		}
	}

	/// <summary>
	/// Maps a datacenter id to its API code. Throws on unknown ids rather
	/// than silently defaulting.
	/// </summary>
	private static string GetDatacenterCode(byte datacenterId)
	{
		// Only id 1 maps to a code. An id of 2 throws ArgumentException, which LoginAsync's
		// general catch returns as "Login failed: Unknown datacenter id: 2".
		return datacenterId switch
		{
			1 => "nl",
			_ => throw new ArgumentException($"Unknown datacenter id: {datacenterId}")
		};
	}
}
