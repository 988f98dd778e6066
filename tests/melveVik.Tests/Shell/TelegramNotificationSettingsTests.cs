/*
 * The Telegram notification settings page: saving sends the start-up message through the Bot API
 * stand-in and writes the chosen chat and levels to the settings file; saving without a bot token
 * or without a chosen chat fails and writes nothing.
 */
using melveVik.SharedModule.Adapters;
using melveVik.Services.Logging.Core;
using melveVik.Services.Notification.Core;
using melveVik.Services.Notification.Telegram;
using melveVik.Shell.Models;
using melveVik.Shell.ViewModels;
using NetUtility;
using TelegramBotApi;
using Xunit;

namespace melveVik.Tests.Shell;

/// <summary>The Bot API address is a static property, so no other test runs meanwhile.</summary>
[CollectionDefinition("Telegram Bot API address", DisableParallelization = true)]
public class TelegramNotificationSettingsTestsCollection
{
}

/// <summary>
/// The service's BotApiBaseUrl is static and is reassigned in every constructor, so these tests
/// join the non-parallel collection.
/// </summary>
[Collection("Telegram Bot API address")]
public class TelegramNotificationSettingsTests : IDisposable
{
    /// <summary>
    /// The logger discards every call, so the service runs without writing any logs.
    /// </summary>
    private sealed class NoLogger : ILogger
    {
        public void Error(string message) { }
        public void Warn(string message) { }
        public void Fatal(string message) { }
        public void Exception(Exception exception) { }
    }

    /// <summary>Catches what an async void command throws, which is posted to the current context.</summary>
    internal sealed class FailureCapture : SynchronizationContext
    {
        public Exception? Failure { get; private set; }

        /// <summary>
        /// The callback runs inline on the calling thread, so an exception that an async void
        /// method posts here is stored in Failure instead of escaping; a later failure replaces an
        /// earlier one.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state)
        {
            try
            {
                callback(state);
            }
            catch (Exception exception)
            {
                Failure = exception;
            }
        }
    }

    private readonly BotApiServer _server;
    /// <summary>
    /// A random GUID name gives each test its own settings folder, which Dispose deletes.
    /// </summary>
    private readonly AppData _appData = new("melveVik-tests", Guid.NewGuid().ToString("N"));
    private readonly TelegramNotificationService _service = new(new NoLogger());
    private readonly TelegramNotificationViewModel _settings;

    public TelegramNotificationSettingsTests()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = new BotApiServer(port);
        _server.Start();
        TelegramNotificationService.BotApiBaseUrl = _server.BaseUrl;
        _settings = new TelegramNotificationViewModel(new TelegramNotificationConfiguration(), _service, new CustomDialogCoordinator(), _appData);
    }

    private string ConfigPath => _appData.GetPath("telegram.config");

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_appData.DirectoryPath, true);
    }

    [Fact]
    public async Task SaveKeepsChosenChatAndLevels()
    {
        // One queued update from chat 42 ("ops") makes GetChats return exactly one chat, which
        // Single requires.
        _server.Write(42, "ops", "/start");
        _settings.Configuration.BotToken = "123:token";
        _settings.SelectedChat = (await _service.GetChats("123:token")).Single();
        _settings.Levels.Add(NotificationLevel.Info);
        _settings.Levels.Add(NotificationLevel.Error);
        Assert.True(_settings.SaveCommand.CanExecute());

        // Execute returns before the asynchronous save finishes, so the loop polls up to 100 times
        // at 100 ms, about 10 seconds, for the file.
        _settings.SaveCommand.Execute();
        for (int i = 0; i < 100 && !File.Exists(ConfigPath); i++)
        {
            await Task.Delay(100);
        }

        var saved = SafeXmlSerializer.Deserialize<TelegramNotificationConfiguration>(ConfigPath);
        Assert.Equal(42, saved.Chat.Id);
        Assert.Equal(new[] { NotificationLevel.Info, NotificationLevel.Error }, saved.NotificationLevels);
        // Saving also sends the start-up message, built from the app name, to the chosen chat.
        Assert.Contains(new SentMessage(42, "melveVik Notification service has been started"), _server.SentMessages);
        Assert.True(_settings.SendTestMessageCommand.CanExecute());
    }

    /// <summary>
    /// An empty token fails the token check; a token with no selected chat gets past it and fails
    /// the chat check.
    /// </summary>
    [Theory]
    [InlineData("", "Please provide a Telegram bot token")]
    [InlineData("123:token", "Please select a chat ID")]
    public void SaveWithoutTokenOrChatFails(string botToken, string error)
    {
        _settings.Configuration.BotToken = botToken;
        var capture = new FailureCapture();
        var previous = SynchronizationContext.Current;
        // The capture context is installed only around Execute and restored in finally, so later
        // code on this thread runs with the previous context.
        SynchronizationContext.SetSynchronizationContext(capture);
        try
        {
            _settings.SaveCommand.Execute();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        // IsType fails if nothing was captured or if the failure is of another type.
        Assert.Equal(error, Assert.IsType<InvalidOperationException>(capture.Failure).Message);
        Assert.False(File.Exists(ConfigPath));
    }
}
