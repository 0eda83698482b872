namespace Catalog.Api;

/// <summary>
/// Why the account API refused a login; each member is set only when it applies
/// </summary>
public class TerminalLoginError
{
	public bool? WrongEmail { get; set; }
	public bool? WrongPassword { get; set; }
	public int? LockedForMinutes { get; set; }
	public bool? NotActivated { get; set; }

	/// <summary>
	/// The code of the datacenter the user must log in to
	/// </summary>
	public string? GoTo { get; set; }
}
