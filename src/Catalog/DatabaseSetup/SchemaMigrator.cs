using Npgsql;

namespace Catalog.DatabaseSetup;

/// <summary>
/// Applies the *.sql scripts of a folder once each, in ordinal name order
/// </summary>
public class SchemaMigrator
{
	/// <summary>
	/// Applies each script not yet recorded, together with its record, in one transaction;
	/// stops at the first one that fails
	/// </summary>
	public async Task<SetupResult> MigrateAsync(string connectionString, string migrationsDir)
	{
		string? current = null;
		try
		{
			await using var connection = new NpgsqlConnection(connectionString);
			await connection.OpenAsync();
			await DatabaseInitializer.ScalarAsync(connection, null,
				"CREATE TABLE IF NOT EXISTS schema_migrations (name text PRIMARY KEY, applied_at timestamp NOT NULL DEFAULT now())");

			var applied = new HashSet<string>();
			await using (var select = new NpgsqlCommand("SELECT name FROM schema_migrations", connection))
			await using (var reader = await select.ExecuteReaderAsync())
				while (await reader.ReadAsync())
					applied.Add(reader.GetString(0));

			var pending = Directory.GetFiles(migrationsDir, "*.sql")
				.Select(Path.GetFileName)
				.OfType<string>()
				.Where(name => !applied.Contains(name))
				.Order(StringComparer.Ordinal)
				.ToList();

			foreach (var name in pending)
			{
				current = name;
				await using var transaction = await connection.BeginTransactionAsync();
				await DatabaseInitializer.ScalarAsync(connection, transaction, await File.ReadAllTextAsync(Path.Combine(migrationsDir, name)));
				await DatabaseInitializer.ScalarAsync(connection, transaction, "INSERT INTO schema_migrations (name) VALUES ($1)", name);
				await transaction.CommitAsync();
			}

			return new SetupResult(true,
				pending.Count == 0 ? "schema is up to date" : $"applied {pending.Count} migration(s)", null);
		}
		catch (Exception ex)
		{
			return new SetupResult(false, null, current == null ? ex.Message : $"{current}: {ex.Message}");
		}
	}
}
