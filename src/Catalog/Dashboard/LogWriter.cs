using System.Text;

namespace Catalog.Dashboard;

/// <summary>
/// Console writer that hands each complete line to a LogBuffer and on to the inner writer
/// </summary>
public class LogWriter : TextWriter
{
	private readonly TextWriter _inner;
	private readonly LogBuffer _buffer;
	private readonly StringBuilder _line = new();

	public LogWriter(TextWriter inner, LogBuffer buffer)
	{
		_inner = inner;
		_buffer = buffer;
	}

	/// <inheritdoc />
	public override Encoding Encoding => _inner.Encoding;

	/// <inheritdoc />
	public override void Write(char value)
	{
		if (value != '\n')
		{
			_line.Append(value);
			return;
		}

		var line = _line.ToString().TrimEnd('\r');
		_line.Clear();
		_buffer.Add(line);
		_inner.WriteLine(line);
	}

	/// <inheritdoc />
	public override void Flush() => _inner.Flush();
}
