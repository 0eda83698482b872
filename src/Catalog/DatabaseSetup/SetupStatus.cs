namespace Catalog.DatabaseSetup;

/// <summary>
/// The database state found at start, as /api/setup/status reports it
/// </summary>
public class SetupStatus
{
	/// <summary>
	/// Connected, or NeedsSetup when neither the connection nor auto-setup succeeded
	/// </summary>
	public SetupState State { get; init; }

	/// <summary>
	/// The name of the dashboard's database
	/// </summary>
	public string? DatabaseName { get; init; }

	/// <summary>
	/// Why auto-setup failed, if it did
	/// </summary>
	public string? Error { get; init; }
}
