using System.Text;
using System.Text.Json;

namespace Catalog.Dashboard;

/// <summary>
/// Central log store: the recent entries in memory, and every entry in rotating files
/// </summary>
public class LogStore : IAsyncDisposable
{
	private const string FileName = "dashboard";
	private readonly Queue<LogEntry> _entries = new();
	private readonly string _directory;
	private readonly int _bufferCapacity;
	private readonly long _maxFileSize;
	private readonly int _maxFiles;
	private StreamWriter _file;

	/// <summary>
	/// Raised after each new entry, with the JSON line written for it
	/// </summary>
	public event Action<string>? EntryAdded;

	public LogStore(string directory, int bufferCapacity, long maxFileSize, int maxFiles)
	{
		_directory = directory;
		_bufferCapacity = bufferCapacity;
		_maxFileSize = maxFileSize;
		_maxFiles = maxFiles;
		Directory.CreateDirectory(directory);
		_file = OpenFile();
	}

	/// <summary>
	/// Adds an entry stamped with the current UTC time
	/// </summary>
	public LogEntry Append(string source, string level, string message)
	{
		var entry = new LogEntry(DateTime.UtcNow, source, level, message);
		var line = JsonSerializer.Serialize(entry, JsonSerializerOptions.Web);
		lock (_entries)
		{
			if (_entries.Count == _bufferCapacity)
				_entries.Dequeue();
			_entries.Enqueue(entry);

			if (_file.BaseStream.Length > 0 && _file.BaseStream.Length + Encoding.UTF8.GetByteCount(line) + 1 > _maxFileSize)
				Rotate();
			_file.WriteLine(line);
		}
		EntryAdded?.Invoke(line);
		return entry;
	}

	/// <summary>
	/// The entries kept in memory, oldest first
	/// </summary>
	public LogEntry[] GetRecent()
	{
		lock (_entries)
			return _entries.ToArray();
	}

	private string PathOf(int index)
		=> Path.Combine(_directory, index == 0 ? $"{FileName}.log" : $"{FileName}.{index}.log");

	private StreamWriter OpenFile()
		=> new(new FileStream(PathOf(0), FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };

	// Shifts dashboard.log to dashboard.1.log and so on, dropping the file past maxFiles.
	private void Rotate()
	{
		_file.Dispose();
		File.Delete(PathOf(_maxFiles - 1));
		for (var index = _maxFiles - 2; index >= 0; index--)
			if (File.Exists(PathOf(index)))
				File.Move(PathOf(index), PathOf(index + 1));
		_file = OpenFile();
	}

	/// <summary>
	/// Closes the current log file
	/// </summary>
	public ValueTask DisposeAsync() => _file.DisposeAsync();
}
