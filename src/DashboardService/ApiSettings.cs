namespace DashboardService;

/// <summary>
/// Centralized API URL configuration based on dev/prod environment
/// </summary>
public class ApiSettings
{
	private const string DevDomain = "localhost.gamehub.example";
	private const string ProdDomain = "gamehub.example";
	private const string DefaultDatacenter = "nl";

	public bool DevMode { get; }

	public ApiSettings(bool devMode)
	{
		DevMode = devMode;
	}

	/// <summary>
	/// Gets the base domain (without protocol) for API calls
	/// </summary>
	public string GetDomain(string? datacenterCode = null)
	{
		// Dev mode ignores datacenterCode. In production, "de" gives "de.gamehub.example", and
		// null or "" gives "nl.gamehub.example".
		if (DevMode)
			return DevDomain;

		// In production, use datacenter subdomain if available
		return !string.IsNullOrEmpty(datacenterCode)
			? $"{datacenterCode}.{ProdDomain}"
			: $"{DefaultDatacenter}.{ProdDomain}";
	}

	/// <summary>
	/// Gets the desktop login endpoint URL
	/// </summary>
	public string GetLoginUrl()
		=> $"https://{GetDomain()}/auth/desktop/login";

	/// <summary>
	/// Gets the token refresh endpoint URL
	/// </summary>
	public string GetRefreshUrl(string datacenterCode)
		=> $"https://{GetDomain(datacenterCode)}/auth/refresh";
}
