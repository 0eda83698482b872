/*
 * Tests the log classes on temporary folders and in-memory writers.
 */
using Catalog.Dashboard;

namespace DashboardService.Tests;

public class LogTests
{
	[Fact]
	public async Task StoreKeepsTheNewestEntriesAndAtMostMaxFiles()
	{
		var directory = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs");
		// Twenty JSON lines against a 300-byte file limit force several rotations. Only three
		// files survive, and the two newest entries stay in memory.
		await using (var store = new LogStore(directory, bufferCapacity: 2, maxFileSize: 300, maxFiles: 3))
		{
			for (var i = 0; i < 20; i++)
				store.Append("test", "info", $"entry {i}");
			Assert.Equal(new[] { "entry 18", "entry 19" }, store.GetRecent().Select(entry => entry.Message));
		}

		var files = Directory.GetFiles(directory);
		Assert.Equal(3, files.Length);
		// Rotation happens before a line would push the file past the limit, so no file exceeds
		// 300 bytes.
		Assert.All(files, file => Assert.InRange(new FileInfo(file).Length, 1, 300));
		Assert.EndsWith("\"message\":\"entry 19\"}\n", await File.ReadAllTextAsync(Path.Combine(directory, "dashboard.log")));
	}

	[Fact]
	public void WriterHandsCompleteLinesToTheBufferAndTheInnerWriter()
	{
		var inner = new StringWriter();
		var buffer = new LogBuffer(2);
		var writer = new LogWriter(inner, buffer);

		// LogWriter overrides only Write(char), so each character of this string passes through
		// it. The "\r" is trimmed and "sec" waits for its newline.
		writer.Write("zero\nfirst\r\nsec");
		Assert.Equal(new[] { "zero", "first" }, buffer.GetLines());
		// The buffer holds two lines, so completing "second" drops "zero".
		writer.WriteLine("ond");
		Assert.Equal(new[] { "first", "second" }, buffer.GetLines());
		Assert.Equal($"zero{inner.NewLine}first{inner.NewLine}second{inner.NewLine}", inner.ToString());
	}

	[Fact]
	public void MissingServicesFolderGivesNoServices()
	{
		// A random folder name that doesn't exist gives an empty list rather than an error.
		Assert.Empty(new ServiceDiscovery(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).GetServices());
	}
}
