/*
 * Connects over TCP to a bridge on the loopback address at a given port, reading replies as
 * multi-line messages and writing commands as single lines. ConnectAsync must run first: it opens
 * the socket, creates the reader and writer on the shared network stream, and starts the read
 * loop. The loop raises OnMessageReceivedEvent for every message and OnDisconnectedEvent once when
 * it ends. SendMessage serializes writes through a one-slot semaphore. GetBalanceEquity builds a
 * request-reply exchange by temporarily subscribing to the message event. Dispose cancels the
 * shared token that both the read loop and waiting writes observe.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace melveVik.MirroringModule.Helpers;

/*
 * Declares the callbacks a MetaTraderAccountClient raises when the server disconnects or sends
 * text.
 */
public delegate void ServerMessageReceivedEventHandler(MetaTraderAccountClient client, string message);

public delegate void ServerDisconnectedEventHandler(MetaTraderAccountClient client);

public class MetaTraderAccountClient : IDisposable
{
    private readonly TcpClient _client;
    /// <summary>
    /// Cancelled by Dispose; this ends the read loop and aborts writers waiting for the semaphore.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly int _port;
    /// <summary>
    /// One slot, so only one WriteLineAsync and FlushAsync pair runs at a time and two messages
    /// never interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphoreSlim = new(1, 1);
    /// <summary>
    /// Null until ConnectAsync creates them; StartListening and SendMessage rely on them.
    /// </summary>
    private StreamReader _streamReader;
    private StreamWriter _streamWriter;

    public MetaTraderAccountClient(int port)
    {
        _port = port;
        _client = new TcpClient();
    }

    public event ServerMessageReceivedEventHandler OnMessageReceivedEvent;

    public event ServerDisconnectedEventHandler OnDisconnectedEvent;

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// IsDisposed is set first so a concurrent SendMessage skips releasing the semaphore that is
    /// disposed below.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        _cancellationTokenSource.Cancel();
        _client.Dispose();
        _cancellationTokenSource.Dispose();
        _writeSemaphoreSlim.Dispose();
    }

    public async Task ConnectAsync()
    {
        // A disposed instance can't be reused; a new client is needed to reconnect.
        if (IsDisposed) throw new ObjectDisposedException("Client is disposed, you can't connect to a disposed client");

        await _client.ConnectAsync(IPAddress.Parse("127.0.0.1"), _port);
        var networkStream = _client.GetStream();
        _streamReader = new StreamReader(networkStream);
        _streamWriter = new StreamWriter(networkStream);

        // StartListening is async void, so it cannot be awaited. ConnectAsync returns once the
        // loop reaches its first pending read.
        StartListening();
    }

    public async void StartListening()
    {
        if (IsDisposed)
            throw new ObjectDisposedException("Client is disposed, you can't read from a disposed client");

        if (!_client.Connected)
            throw new InvalidOperationException("Client is not connected");

        try
        {
            // Lines are gathered until a line equal to "eof" in any case, an empty line, or null
            // at stream end. For example, "balance_equity", "100,90", "" yields "balance_equity"
            // and "100,90", each ended by AppendLine.
            while (!_cancellationTokenSource.Token.IsCancellationRequested && _client.Connected)
            {
                var messageBuilder = new StringBuilder();
                string line;

                do
                {
                    line = await _streamReader.ReadLineAsync();
                    if (string.Equals(line, "eof", StringComparison.OrdinalIgnoreCase)) break;

                    if (!string.IsNullOrEmpty(line))
                        messageBuilder.AppendLine(line);
                } while (!string.IsNullOrEmpty(line));

                var message = messageBuilder.ToString();

                // Empty results, such as an "eof" line arriving first, raise no event. Handlers
                // run inside this loop, so a slow handler delays the next read.
                if (!string.IsNullOrEmpty(message)) OnMessageReceivedEvent?.Invoke(this, message);

                // Null means the master closed the connection; the finally block reports it.
                if (line == null) break;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Just return if disconnected, disposed from outside, or cancelled
        }
        finally
        {
            // Runs on every exit of the loop, whether cancelled, disconnected or failed, so
            // subscribers always learn the connection ended.
            OnDisconnectedEvent?.Invoke(this);
        }
    }

    public async Task SendMessage(string message)
    {
        if (IsDisposed) throw new ObjectDisposedException("Client is disposed, you can't write on a disposed client");

        if (!_client.Connected) throw new InvalidOperationException("Client is not connected");

        // Waits at most 15 seconds for the slot; the token lets Dispose abort the wait.
        if (await _writeSemaphoreSlim.WaitAsync(TimeSpan.FromSeconds(15), _cancellationTokenSource.Token))
        {
            try
            {
                await _streamWriter.WriteLineAsync(message);
                await _streamWriter.FlushAsync();
                return;
            }
            catch (Exception ex) when (ex is SocketException or InvalidOperationException)
            {
                // Write failures of these two types are swallowed, so the caller sees a normal
                // completion.
                return;
            }
            finally
            {
                // After Dispose the semaphore is gone, and releasing it would throw.
                if (!IsDisposed)
                    _writeSemaphoreSlim.Release();
            }
        }

        // Reached only when the wait returned false, so without cancellation a timeout is
        // reported.
        if (!IsDisposed)
            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

        throw new TimeoutException("Semaphore entry timed out on writing");
    }

    /// <summary>
    /// Sends "balance_equity" and waits for the matching reply. A reply body "1000.5,990.2" sets
    /// equity 1000.5 and balance 990.2, returned as the tuple (990.2, 1000.5) with balance first.
    /// Zeros are returned if the client is not connected or no reply arrives.
    /// </summary>
    public async Task<Tuple<decimal, decimal>> GetBalanceEquity()
    {
        decimal equity = 0;
        decimal balance = 0;

        var isResponseReceived = false;

        void OnMessageReceived(MetaTraderAccountClient client, string message)
        {
            // Ignores messages that are not replies to this request; the prefix is the command
            // line followed by the CRLF that AppendLine adds on Windows.
            if (string.IsNullOrEmpty(message) ||
                !message.StartsWith("balance_equity\r\n", StringComparison.OrdinalIgnoreCase))
                return;

            message = message
                .Replace("\r\n", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("balance_equity", string.Empty, StringComparison.OrdinalIgnoreCase);

            var splittedString = message.Split(',');

            // A failed TryParse sets its out value to zero, so an unreadable field gives 0.
            if (splittedString.Length > 0)
                decimal.TryParse(splittedString[0], NumberStyles.Any, CultureInfo.InvariantCulture, out equity);
            if (splittedString.Length > 1)
                decimal.TryParse(splittedString[1], NumberStyles.Any, CultureInfo.InvariantCulture, out balance);

            isResponseReceived = true;
        }

        // Subscribing before sending ensures a fast reply is not missed.
        OnMessageReceivedEvent += OnMessageReceived;
        try
        {
            if (_client.Connected && !IsDisposed)
            {
                await SendMessage("balance_equity");
                var waitStartTime = DateTimeOffset.Now;
                // Polls every 500 ms for up to 10 seconds, then gives up and returns whatever
                // values were set.
                while (!isResponseReceived && DateTimeOffset.Now - waitStartTime < TimeSpan.FromSeconds(10))
                    await Task.Delay(500);
            }
        }
        finally
        {
            // Unsubscribing in finally keeps the handler from lingering on the event when
            // SendMessage throws.
            OnMessageReceivedEvent -= OnMessageReceived;
        }

        return new Tuple<decimal, decimal>(balance, equity);
    }
}
