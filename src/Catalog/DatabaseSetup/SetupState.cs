using System.Text.Json.Serialization;

namespace Catalog.DatabaseSetup;

/// <summary>
/// Whether the dashboard reached its database at start
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SetupState>))]
public enum SetupState
{
	NeedsSetup,
	Connected
}
