using Microsoft.EntityFrameworkCore;

namespace DashboardService.Data;

/// <summary>
/// The dashboard's database; its tables are made by the scripts of db/
/// </summary>
public class DashboardDbContext : DbContext
{
	public DashboardDbContext(DbContextOptions<DashboardDbContext> options)
		: base(options)
	{
	}

	/// <summary>
	/// The stored account API credentials
	/// </summary>
	public DbSet<Credential> Credentials => Set<Credential>();
}
