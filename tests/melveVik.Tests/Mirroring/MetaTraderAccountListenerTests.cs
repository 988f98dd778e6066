/*
 * Drives MetaTraderAccountListener through a MetaTraderAccountClient, raising the client's private
 * message event by hand so replies can be fed in without a terminal. The first test connects the
 * client to a loopback TcpListener that plays the terminal side. It checks that Start sends
 * "orders" and that a balance_equity reply leads to no further request within a second. The second
 * test installs a capturing SynchronizationContext, feeds an order row that CsvHelper rejects,
 * disposes the client and then starts the listener. It expects both errors to arrive on
 * OnException, with none escaping.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CsvHelper;
using melveVik.MirroringModule.Helpers;
using Xunit;

namespace melveVik.Tests.Mirroring;

// The client's read loop joins lines with Environment.NewLine ("\n" here) while the listener looks for
// "orders\r\n", so these tests hand the listener the client's messages as they read on Windows.
public class MetaTraderAccountListenerTests
{
    /// <summary>
    /// Reads the delegate stored in the event's backing field and invokes it, as the client would
    /// when raising the event. If nothing has subscribed, the field is null and the invocation
    /// throws.
    /// </summary>
    private static void Receive(MetaTraderAccountClient client, string message) =>
        ((ServerMessageReceivedEventHandler)typeof(MetaTraderAccountClient)
            .GetField(nameof(MetaTraderAccountClient.OnMessageReceivedEvent), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(client)!)(client, message);

    // Keeps what an async void method lets escape, which would otherwise end the test process.
    private sealed class Escaped : SynchronizationContext
    {
        public List<Exception> Exceptions { get; } = new();

        /// <summary>
        /// Runs each posted callback inline on the posting thread, so async void continuations
        /// finish before the test moves on and their exceptions are collected in Exceptions.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state)
        {
            try { callback(state); }
            catch (Exception exception) { Exceptions.Add(exception); }
        }
    }

    [Fact]
    public async Task A_balance_reply_starts_no_second_orders_poll()
    {
        var bridge = new TcpListener(IPAddress.Loopback, 0);
        bridge.Start();
        using var client = new MetaTraderAccountClient(((IPEndPoint)bridge.LocalEndpoint).Port);
        await client.ConnectAsync();
        using var master = await bridge.AcceptTcpClientAsync();
        // The one connection has already been accepted, so the listening socket is no longer
        // needed.
        bridge.Stop();
        var requests = new StreamReader(master.GetStream());
        using var listener = new MetaTraderAccountListener(client);

        listener.Start();
        Assert.Equal("orders", await requests.ReadLineAsync());
        Receive(client, "balance_equity\r\n1000,990\r\n");

        var next = requests.ReadLineAsync();
        // If WhenAny returns the delay task, no second request line arrived within 1000 ms.
        Assert.NotSame(next, await Task.WhenAny(next, Task.Delay(1000)));
    }

    [Fact]
    public void A_bad_order_row_and_a_disposed_client_are_reported_not_thrown()
    {
        var client = new MetaTraderAccountClient(0);
        using var listener = new MetaTraderAccountListener(client);
        var reported = new List<Exception>();
        listener.OnException += (_, exception) => reported.Add(exception);
        var received = false;
        listener.OnOrdersReceived += (_, _) => received = true;
        var previous = SynchronizationContext.Current;
        var escaped = new Escaped();
        SynchronizationContext.SetSynchronizationContext(escaped);

        Receive(client, "orders\r\nTicket,Type,MagicNumber,Symbol,StopLoss,TakeProfit,Price,Volume,OpenTime,ExpiryTime,StopLimitPrice,Comment\r\n" +
                        "1,buy,0,EURUSD,0,0,1.085,0.1,2024.01.02 03:04:05,,0,\r\n");
        client.Dispose();
        listener.Start();
        // The previous context is restored before any assertion runs, so the capturing context
        // never stays on the test thread.
        SynchronizationContext.SetSynchronizationContext(previous);

        Assert.Empty(escaped.Exceptions);
        Assert.False(received);
        Assert.Collection(reported, exception => Assert.IsAssignableFrom<CsvHelperException>(exception),
            exception => Assert.IsType<ObjectDisposedException>(exception));
    }
}
