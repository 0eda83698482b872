/*
 * Tests DatabaseInitializer and SchemaMigrator against the PostgreSQL server TestDatabase points
 * at. Each test works on a freshly named database.
 */
using Catalog.DatabaseSetup;
using Npgsql;

namespace DashboardService.Tests;

public class DatabaseSetupTests
{
	[Fact]
	public async Task AutoSetupCreatesOnlyWhatIsMissing()
	{
		// The GUID makes the database name unique on every run.
		var name = "setup_" + Guid.NewGuid().ToString("N");
		var initializer = new DatabaseInitializer();
		var connectionString = DatabaseInitializer.BuildConnectionString(name, TestDatabase.Port);
		// The database doesn't exist yet, so the dashboard role can't connect to it.
		Assert.False(await initializer.TryConnectAsync(connectionString));

		var created = await initializer.TryAutoSetupAsync(name, TestDatabase.Port);
		Assert.True(created.Success);
		// Only the end of the message is checked. The start also names the role only when the role
		// was missing too, which depends on earlier runs against the same server.
		Assert.EndsWith($"database {name}", created.Message);
		Assert.True(await initializer.TryConnectAsync(connectionString));
		// A second run finds both the role and the database, so it creates nothing.
		Assert.Equal(new SetupResult(true, "role and database already exist", null), await initializer.TryAutoSetupAsync(name, TestDatabase.Port));
	}

	[Fact]
	public async Task ScriptsRunOnceInNameOrderAndAFailingOneStopsUnrecorded()
	{
		var connectionString = await TestDatabase.CreateAsync("migrate_");
		var directory = Directory.CreateTempSubdirectory().FullName;
		// The files are written out of order. "09_a.sql" sorts before "10_b.sql", so the table
		// exists before the insert that needs it.
		await File.WriteAllTextAsync(Path.Combine(directory, "10_b.sql"), "INSERT INTO t VALUES ('b');");
		await File.WriteAllTextAsync(Path.Combine(directory, "09_a.sql"), "CREATE TABLE t (v text); INSERT INTO t VALUES ('a');");
		var migrator = new SchemaMigrator();

		Assert.Equal(new SetupResult(true, "applied 2 migration(s)", null), await migrator.MigrateAsync(connectionString, directory));
		Assert.Equal(new SetupResult(true, "schema is up to date", null), await migrator.MigrateAsync(connectionString, directory));

		// 11_bad inserts 'c' and then fails on a missing table. Its script and record share one
		// transaction, so 'c' is rolled back and the script is not recorded. 12_d never runs
		// because migration stops at the first failure.
		await File.WriteAllTextAsync(Path.Combine(directory, "11_bad.sql"), "INSERT INTO t VALUES ('c'); INSERT INTO missing VALUES (1);");
		await File.WriteAllTextAsync(Path.Combine(directory, "12_d.sql"), "INSERT INTO t VALUES ('d');");
		var failed = await migrator.MigrateAsync(connectionString, directory);
		Assert.False(failed.Success);
		// The error is the failing file's name followed by the PostgreSQL error, whose SQLSTATE
		// 42P01 means an undefined table.
		Assert.StartsWith("11_bad.sql: 42P01", failed.Error);
		Assert.Equal(new[] { "09_a.sql", "10_b.sql" }, await ColumnAsync(connectionString, "SELECT name FROM schema_migrations ORDER BY name"));
		Assert.Equal(new[] { "a", "b" }, await ColumnAsync(connectionString, "SELECT v FROM t ORDER BY v"));
	}

	/// <summary>
	/// Reads the first column of every row as strings.
	/// </summary>
	private static async Task<List<string>> ColumnAsync(string connectionString, string sql)
	{
		await using var connection = new NpgsqlConnection(connectionString);
		await connection.OpenAsync();
		await using var reader = await new NpgsqlCommand(sql, connection).ExecuteReaderAsync();
		var values = new List<string>();
		while (await reader.ReadAsync())
			values.Add(reader.GetString(0));
		return values;
	}
}
