using Npgsql;

namespace Catalog.DatabaseSetup;

/// <summary>
/// Connects to the dashboard's database, and creates its role and database when they are missing
/// </summary>
public class DatabaseInitializer
{
	private const string RoleName = "catalog_dashboard";
	private const string RolePassword = "catalog_dashboard";

	/// <summary>
	/// Builds the connection string of the dashboard's own role on localhost
	/// </summary>
	public static string BuildConnectionString(string dbName, int? dbPort)
		=> new NpgsqlConnectionStringBuilder
		{
			Host = "localhost",
			Port = dbPort ?? 5432,
			Database = dbName,
			Username = RoleName,
			Password = RolePassword
		}.ConnectionString;

	/// <summary>
	/// Returns true when a connection opens; never throws
	/// </summary>
	public async Task<bool> TryConnectAsync(string connectionString)
	{
		try
		{
			await using var connection = new NpgsqlConnection(connectionString);
			await connection.OpenAsync();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Connects as superuser postgres and creates the dashboard's role and database where missing
	/// </summary>
	public async Task<SetupResult> TryAutoSetupAsync(string dbName, int? dbPort)
	{
		try
		{
			await using var connection = new NpgsqlConnection(
				new NpgsqlConnectionStringBuilder(BuildConnectionString("postgres", dbPort)) { Username = "postgres", Password = null }.ConnectionString);
			await connection.OpenAsync();
			var created = new List<string>();

			if (await ScalarAsync(connection, null, "SELECT 1 FROM pg_roles WHERE rolname = $1", RoleName) == null)
			{
				// Identifiers can't be parameters, so the server quotes them with format().
				await ScalarAsync(connection, null, (string)(await ScalarAsync(connection, null,
					"SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', $1::text, $2::text)", RoleName, RolePassword))!);
				created.Add($"role {RoleName}");
			}

			if (await ScalarAsync(connection, null, "SELECT 1 FROM pg_database WHERE datname = $1", dbName) == null)
			{
				await ScalarAsync(connection, null, (string)(await ScalarAsync(connection, null,
					"SELECT format('CREATE DATABASE %I OWNER %I', $1::text, $2::text)", dbName, RoleName))!);
				created.Add($"database {dbName}");
			}

			return new SetupResult(true,
				created.Count == 0 ? "role and database already exist" : "created " + string.Join(" and ", created), null);
		}
		catch (Exception ex)
		{
			return new SetupResult(false, null, ex.Message);
		}
	}

	/// <summary>
	/// Runs one command with positional parameters ($1, $2, ...) and returns its first value
	/// </summary>
	internal static async Task<object?> ScalarAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, string sql, params object[] values)
	{
		await using var command = new NpgsqlCommand(sql, connection, transaction);
		foreach (var value in values)
			command.Parameters.Add(new NpgsqlParameter { Value = value });
		return await command.ExecuteScalarAsync();
	}
}
