/*
 * Bindable chat notification settings: bot token and target chat raise change notifications, while
 * the notification level list starts empty and raises none.
 */
using System.Collections.Generic;
using melveVik.Services.Notification.Core;
using melveVik.Services.Notification.Telegram;
using MvvmTools.Utility;

namespace melveVik.Shell.Models;

public class TelegramNotificationConfiguration : Bindable
{
    private string _botToken = default!;

    private Chat _chat = default!;

    public string BotToken
    {
        get => _botToken;
        set => SetProperty(ref _botToken, value);
    }

    public Chat Chat
    {
        get => _chat;
        set => SetProperty(ref _chat, value);
    }
    public List<NotificationLevel> NotificationLevels { get; set; } = new();
}
