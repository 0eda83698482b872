namespace Catalog.Api;

/// <summary>
/// Answer of the account API's token refresh
/// </summary>
public class ExternalRefreshResponse
{
	public string AccessToken { get; set; } = "";
	public DateTime ExpiresAt { get; set; }
}
