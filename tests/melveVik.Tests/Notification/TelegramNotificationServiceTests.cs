/*
 * TelegramNotificationService against the Bot API stand-in on a free loopback port: chats that
 * wrote to the bot are listed, and only enabled levels reach the chosen chat.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using melveVik.Services.Logging.Core;
using melveVik.Services.Notification.Core;
using melveVik.Services.Notification.Telegram;
using TelegramBotApi;
using Xunit;

namespace melveVik.Tests.Notification;

public class TelegramNotificationServiceTests : IDisposable
{
    private const string BotToken = "123456:test-token";
    private readonly BotApiServer _server;

    /// <summary>
    /// The OS assigns a free loopback port to a briefly started TcpListener, which is then stopped
    /// so BotApiServer can bind to that port.
    /// </summary>
    public TelegramNotificationServiceTests()
    {
        var portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
        portFinder.Stop();

        _server = new BotApiServer(port);
        _server.Start();
        // BotApiBaseUrl is static, so every service created afterwards talks to this test's
        // server.
        TelegramNotificationService.BotApiBaseUrl = _server.BaseUrl;
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task GetChats_ListsTheChatsThatWroteToTheBot()
    {
        // Chat 42 writes twice, but the expected list holds it once, in the order the chats first
        // wrote.
        _server.Write(42, "alice", "/start");
        _server.Write(-100, "Traders", "hello");
        _server.Write(42, "alice", "again");

        var chats = (await new TelegramNotificationService(new ListLogger()).GetChats(BotToken)).ToList();

        Assert.Equal(new long[] { 42, -100 }, chats.Select(c => c.Id));
        Assert.Equal("Traders", chats[1].Name);
        // The == check passes with only Id set, so Chat equality is expected to depend on the Id
        // alone.
        Assert.True(chats[0] == new Chat { Id = 42 });
    }

    [Fact]
    public async Task Send_ReachesTheChatOnlyForEnabledLevels()
    {
        _server.Write(42, "alice", "/start");
        var service = new TelegramNotificationService(new ListLogger())
        {
            Levels = new[] { NotificationLevel.Warning, NotificationLevel.Error }
        };
        service.InitializeClient(BotToken, 42);

        await service.Send("started");
        await service.Send("connection lost", NotificationLevel.Error);

        var sent = Assert.Single(_server.SentMessages);
        Assert.Equal(new SentMessage(42, "connection lost"), sent);
    }

    [Fact]
    public async Task Send_ToAChatUnknownToTheBot_Throws()
    {
        var service = new TelegramNotificationService(new ListLogger()) { Levels = new[] { NotificationLevel.Info } };
        // Chat 7 never wrote to the bot, so the send must fail with a message containing "chat not
        // found" and nothing is recorded.
        service.InitializeClient(BotToken, 7);

        var exception = await Assert.ThrowsAnyAsync<Exception>(() => service.Send("hello"));

        Assert.Contains("chat not found", exception.Message);
        Assert.Empty(_server.SentMessages);
    }

    /// <summary>
    /// A logger that discards everything; the service only needs some ILogger to be constructed.
    /// </summary>
    private class ListLogger : ILogger
    {
        public void Error(string message) { }

        public void Warn(string message) { }

        public void Fatal(string message) { }

        public void Exception(Exception exception) { }
    }
}
