/*
 * Accepts local TCP connections from terminal clients and turns each connection's text stream into
 * discrete messages. Start loops on accept, keeps each client in a list and begins an independent
 * read loop for it. A message is the set of non-empty lines received up to an "eof" line, an empty
 * line or the end of the stream. When a stream ends with nothing buffered, the client is disposed
 * and a disconnect event is raised. Stop disposes all clients and the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.Helpers;

/*
 * Declares the callbacks a MetaTraderAccountServer raises when a TCP client sends text or
 * disconnects.
 */
public delegate void ClientMessageReceivedEventHandler(MetaTraderAccountServer server, TcpClient client, string message);
public delegate void ClientDisconnectedEventHandler(MetaTraderAccountServer server, TcpClient client);

public class MetaTraderAccountServer
{
	private readonly TcpListener _listener;
	private bool _isRunning;
	private readonly List<TcpClient> _clients = new List<TcpClient>();

	public MetaTraderAccountServer(int port)
	{
		// Binds to the loopback address only, so only processes on this machine can connect.
		_listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
	}

	public event ClientMessageReceivedEventHandler OnMessageReceivedEvent;
	public event ClientDisconnectedEventHandler OnClientDisconnectedEvent;

	public async void Start()
	{
		_isRunning = true;
		_listener.Start();

		try
		{
			while (_isRunning)
			{
				// Each accepted client gets its own read loop; StartReading is not awaited, so
				// accepting continues at once.
				var client = await _listener.AcceptTcpClientAsync();
				_clients.Add(client);
				StartReading(client);
			}
		}
		catch (Exception ex) when (ex is SocketException or ObjectDisposedException or IOException)
		{
			// Ignore
		}
		finally
		{
			// Any accept failure, including one caused by Stop disposing the listener, ends the
			// loop and runs Stop; the _isRunning check there makes a second call a no-op.
			Stop();
		}
	}

	public void Stop()
	{
		if (!_isRunning)
			return;

		_isRunning = false;
		_clients.ForEach(client => client.Dispose());
		_clients.Clear();

		try
		{
			_listener.Stop();
		}
		catch (SocketException)
		{
			// Ignore
		}
	}

	public async Task SendMessage(TcpClient client, string message)
	{
		if (!client.Connected)
			throw new InvalidOperationException("Client is not connected");

		var networkStream = client.GetStream();

		if (!networkStream.CanWrite)
			throw new InvalidOperationException("Client is not writable");

		var streamWriter = new StreamWriter(networkStream);
		// Sends the message as one newline-terminated line and flushes so it reaches the socket
		// immediately.
		await streamWriter.WriteLineAsync(message);
		await streamWriter.FlushAsync();
	}

	private async void StartReading(TcpClient client)
	{
		if (!client.Connected)
			throw new InvalidOperationException("Client is not connected");

		var networkStream = client.GetStream();

		if (!networkStream.CanRead)
			throw new InvalidOperationException("Client is not readable");

		var streamReader = new StreamReader(networkStream);

		while (_isRunning)
		{
			var messageBuilder = new StringBuilder();
			string? line;

			// Lines are gathered until "eof", an empty line or null; read errors are turned into
			// null, so a broken connection looks the same as end of stream.
			do
			{
				try
				{
					line = await streamReader.ReadLineAsync();
				}
				catch (Exception ex) when (ex is SocketException or ObjectDisposedException or IOException)
				{
					line = null;
				}

				if (string.Equals(line, "eof", StringComparison.OrdinalIgnoreCase))
					break;

				if (!string.IsNullOrEmpty(line))
					messageBuilder.AppendLine(line);

			} while (!string.IsNullOrEmpty(line));

			var message = messageBuilder.ToString();

			// Example: lines "a", "b", then the stream closes. Message "a\r\nb\r\n" is raised
			// first; the next pass reads null with nothing buffered, so the client is disposed and
			// disconnect is raised. An "eof" with an empty buffer just starts another pass.
			if (!string.IsNullOrEmpty(message))
			{
				OnMessageReceivedEvent?.Invoke(this, client, message);
			}
			else if (line == null)
			{
				client.Dispose();

				OnClientDisconnectedEvent?.Invoke(this, client);
				break;
			}
		}
	}
}
