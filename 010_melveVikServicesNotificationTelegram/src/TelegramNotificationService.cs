/*
 * Sends notifications to one Telegram chat through a bot. Only the levels in Levels are sent, and
 * nothing is sent until InitializeClient has given the bot token and chat. A failed send throws
 * to the caller. GetChats lists the chats that wrote
 * to the bot, taken from its pending updates. The Bot API address is BotApiBaseUrl: the environment
 * variable TELEGRAM_BOT_API_URL when set, otherwise null, meaning Telegram's own server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using melveVik.Services.Logging.Core;
using melveVik.Services.Notification.Core;
using Telegram.Bot;

namespace melveVik.Services.Notification.Telegram;

public class TelegramNotificationService : INotificationService
{
    private readonly ILogger _logger;
    private TelegramBotClient? _client;
    private long _chatId;

    public TelegramNotificationService(ILogger logger)
    {
        _logger = logger;
    }

    public static string? BotApiBaseUrl { get; set; } = Environment.GetEnvironmentVariable("TELEGRAM_BOT_API_URL");

    public NotificationLevel[] Levels { get; set; } = Array.Empty<NotificationLevel>();

    public void InitializeClient(string botToken, long chatId)
    {
        _client = CreateClient(botToken);
        _chatId = chatId;
    }

    public async Task<IEnumerable<Chat>> GetChats(string botToken)
    {
        var updates = await CreateClient(botToken).GetUpdates();
        return updates
            .Select(update => update.Message?.Chat ?? update.ChannelPost?.Chat ?? update.MyChatMember?.Chat)
            .Where(chat => chat != null)
            .Select(chat => new Chat
            {
                Id = chat!.Id,
                Name = chat.Title ?? chat.Username ?? $"{chat.FirstName} {chat.LastName}".Trim()
            })
            .Distinct()
            .ToList();
    }

    public async Task Send(string message, NotificationLevel level = NotificationLevel.Info)
    {
        if (_client == null || !Levels.Contains(level))
        {
            return;
        }

        await _client.SendMessage(_chatId, message);
    }

    private static TelegramBotClient CreateClient(string botToken)
    {
        return new TelegramBotClient(new TelegramBotClientOptions(botToken, BotApiBaseUrl));
    }
}
