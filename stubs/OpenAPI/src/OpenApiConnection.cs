/*
 * Part of the stand-in for the Open API service library: one TCP connection to the broker server
 * stand-in. Requests carry a clientMsgId and are answered through it; every other inbound message
 * goes to Messages, which ends with OnError when the connection closes.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Google.Protobuf;
using OpenAPI.Net.Exceptions;
using OpenAPI.Net.Helpers;

namespace OpenAPI
{
    /// <summary>
    /// No heartbeat messages are sent on this connection, unlike the library's client, which sends
    /// one on a timer so that an idle connection is kept open.
    /// </summary>
    internal sealed class OpenApiConnection
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Subject<IMessage> _subject = new();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<IMessage>> _pending = new();
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private long _lastClientMsgId;
        private int _closed;

        private OpenApiConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            Messages = _subject.AsObservable();
            _ = Task.Run(ReadLoop);
        }

        public IObservable<IMessage> Messages { get; }

        public bool IsOpen => _closed == 0;

        /// <summary>
        /// The socket is used as plain TCP with no TLS, unlike the library's client, which wraps
        /// its socket in an SslStream and authenticates the server before sending anything.
        /// </summary>
        public static async Task<OpenApiConnection> Open(string host, int port)
        {
            var client = new TcpClient { NoDelay = true };
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await client.ConnectAsync(host, port, timeout.Token);
            }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException)
            {
                client.Dispose();
                throw new ConnectionException($"Cannot connect to the Open API server at {host}:{port}", exception);
            }

            return new OpenApiConnection(client);
        }

        public async Task Send(IMessage message, uint payloadType, string clientMsgId = null)
        {
            if (!IsOpen) throw new InvalidOperationException("The Open API connection is closed");

            await _writeLock.WaitAsync();
            try
            {
                await ProtoWire.WriteAsync(_stream, message, payloadType, clientMsgId);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                Close(new IOException("Sending to the Open API server failed", exception));
                throw new TaskCanceledException("The Open API connection is closed", exception);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task<IMessage> Request(IMessage request)
        {
            var clientMsgId = Interlocked.Increment(ref _lastClientMsgId).ToString();
            var completion = new TaskCompletionSource<IMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[clientMsgId] = completion;
            try
            {
                await Send(request, ProtoWire.GetPayloadType(request), clientMsgId);
                var finished = await Task.WhenAny(completion.Task, Task.Delay(RequestTimeout));
                if (finished != completion.Task) throw new TaskCanceledException("The Open API server did not answer in time");
                return await completion.Task;
            }
            finally
            {
                _pending.TryRemove(clientMsgId, out _);
            }
        }

        public void Close(IOException reason)
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1) return;

            _client.Dispose();
            foreach (var completion in _pending.Values) completion.TrySetCanceled();
            _subject.OnError(new ConnectionException(reason.Message, reason));
        }

        private void Publish(IMessage message)
        {
            try
            {
                _subject.OnNext(message);
            }
            catch (Exception)
            {
                // A failing subscriber must not end the connection.
            }
        }

        private async Task ReadLoop()
        {
            try
            {
                while (true)
                {
                    var envelope = await ProtoWire.ReadAsync(_stream);
                    if (envelope == null) break;

                    var message = ProtoWire.Unpack(envelope);
                    if (message == null) continue;

                    if (envelope.HasClientMsgId && _pending.TryGetValue(envelope.ClientMsgId, out var completion))
                        completion.TrySetResult(message);
                    else
                        Publish(message);
                }

                Close(new IOException("The Open API server closed the connection"));
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidProtocolBufferException)
            {
                Close(exception as IOException ?? new IOException(exception.Message, exception));
            }
        }
    }
}
