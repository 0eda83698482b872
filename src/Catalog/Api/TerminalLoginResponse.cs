namespace Catalog.Api;

/// <summary>
/// Answer of the account API's desktop login: a token and its user, or an error
/// </summary>
public class TerminalLoginResponse
{
	public string? Token { get; set; }

	/// <summary>
	/// Lifetime of the token in seconds
	/// </summary>
	public int TokenTtl { get; set; }

	public string? RefreshToken { get; set; }

	public TerminalLoginUser? User { get; set; }
	public TerminalLoginError? Error { get; set; }
}
