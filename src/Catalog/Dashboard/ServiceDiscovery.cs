using System.Text.Json.Nodes;

namespace Catalog.Dashboard;

/// <summary>
/// Lists the Catalog services described by the *.json files of the services.d folder
/// </summary>
public class ServiceDiscovery
{
	private readonly string _servicesPath;

	public ServiceDiscovery(string servicesPath)
	{
		_servicesPath = servicesPath;
	}

	/// <summary>
	/// Each descriptor as it is, in file name order; none when the folder is missing
	/// </summary>
	public List<JsonNode?> GetServices()
	{
		if (!Directory.Exists(_servicesPath))
			return [];

		return Directory.GetFiles(_servicesPath, "*.json")
			.Order(StringComparer.Ordinal)
			.Select(file => JsonNode.Parse(File.ReadAllText(file)))
			.ToList();
	}
}
