namespace Catalog.Api;

/// <summary>
/// Body of the account API's desktop login
/// </summary>
public class TerminalLoginRequest
{
	public string EmailOrUsername { get; set; } = "";
	public string Password { get; set; } = "";
}
