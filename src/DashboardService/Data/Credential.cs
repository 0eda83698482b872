namespace DashboardService.Data;

/// <summary>
/// The signed-in user's account API credential; the table holds at most one row in use
/// </summary>
public class Credential
{
	public int Id { get; set; }
	public string DatacenterCode { get; set; } = "";
	public string? AccessToken { get; set; }
	public string? RefreshToken { get; set; }
	public DateTime? TokenExpiresAt { get; set; }
	public int UserID { get; set; }
	public long PersonID { get; set; }
	public string? Username { get; set; }
	public DateTime? UpdatedAt { get; set; }
}
