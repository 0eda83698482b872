namespace Catalog.Dashboard;

/// <summary>
/// Keeps the last lines written to the console
/// </summary>
public class LogBuffer
{
	private readonly Queue<string> _lines = new();
	private readonly int _capacity;

	public LogBuffer(int capacity)
	{
		_capacity = capacity;
	}

	/// <summary>
	/// Adds a line, dropping the oldest one when full
	/// </summary>
	public void Add(string line)
	{
		lock (_lines)
		{
			if (_lines.Count == _capacity)
				_lines.Dequeue();
			_lines.Enqueue(line);
		}
	}

	/// <summary>
	/// The kept lines, oldest first
	/// </summary>
	public string[] GetLines()
	{
		lock (_lines)
			return _lines.ToArray();
	}
}
