using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace Catalog.Dashboard;

/// <summary>
/// Keeps the clients connected to /ws and sends each of them every new log entry
/// </summary>
public class DashboardWebSocketHub
{
	private readonly ConcurrentDictionary<WebSocket, bool> _sockets = new();
	// A WebSocket takes one send at a time, so every send and close goes through this lock.
	private readonly SemaphoreSlim _sendLock = new(1, 1);

	/// <summary>
	/// Sends every entry the store adds from now on to the connected clients
	/// </summary>
	public void SetLogStore(LogStore logStore)
	{
		logStore.EntryAdded += line => _ = SendToAllAsync(Encoding.UTF8.GetBytes(line));
	}

	/// <summary>
	/// Keeps the socket until the client closes it or the token ends
	/// </summary>
	public async Task HandleConnectionAsync(WebSocket socket, CancellationToken token)
	{
		_sockets[socket] = true;
		try
		{
			var buffer = new byte[1024];
			while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
			{
				var result = await socket.ReceiveAsync(buffer, token);
				if (result.MessageType == WebSocketMessageType.Close && socket.State == WebSocketState.CloseReceived)
					await LockedAsync(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
			}
		}
		catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
		{
			// The client went away or the request ended.
		}
		finally
		{
			_sockets.TryRemove(socket, out _);
		}
	}

	/// <summary>
	/// Closes every open socket normally
	/// </summary>
	public Task CloseAllAsync()
		=> EachOpenSocketAsync(socket => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Server shutting down", CancellationToken.None));

	private Task SendToAllAsync(byte[] message)
		=> EachOpenSocketAsync(socket => socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None));

	private Task EachOpenSocketAsync(Func<WebSocket, Task> action)
		=> LockedAsync(async () =>
		{
			foreach (var socket in _sockets.Keys.Where(socket => socket.State == WebSocketState.Open))
			{
				try
				{
					await action(socket);
				}
				catch (WebSocketException)
				{
					// That client is gone; its receive loop removes it.
				}
			}
		});

	private async Task LockedAsync(Func<Task> action)
	{
		await _sendLock.WaitAsync();
		try
		{
			await action();
		}
		finally
		{
			_sendLock.Release();
		}
	}
}
