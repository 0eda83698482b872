using System.Text.Json;

namespace Catalog.Api;

/// <summary>
/// JSON settings of the account API: camelCase names, read case-insensitively
/// </summary>
public static class CatalogJsonOptions
{
	/// <summary>
	/// The options the account API's answers are read with
	/// </summary>
	public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}
