namespace Catalog.Api;

/// <summary>
/// The signed-in user of a login answer
/// </summary>
public class TerminalLoginUser
{
	public long PersonID { get; set; }
	public string Name { get; set; } = "";
	public byte DatacenterID { get; set; }
}
