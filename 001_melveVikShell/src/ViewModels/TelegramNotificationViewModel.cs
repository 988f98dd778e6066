/*
 * Edits the Telegram notification settings. These are a bot token, a chat picked from the chats
 * the bot reports, and a set of notification levels. Any edit marks the form unsaved, which
 * enables Save. Saving first sets up the notification service and sends a start-up message. Only
 * after that send completes does it store the chat and write the configuration to an XML file in
 * the app data folder. Test messages use the saved chat and saved levels, not the ones still being
 * edited.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.Services.Notification.Core;
using melveVik.Services.Notification.Telegram;
using melveVik.Shell.Models;
using melveVik.Shell.Properties;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;

namespace melveVik.Shell.ViewModels;

public class TelegramNotificationViewModel : ViewModelBase
{
    private readonly TelegramNotificationService _notificationService;
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly AppData _appData;

    /// <summary>
    /// True means the form matches the saved configuration, and it is cleared by ChangedCommand and
    /// set again only by a completed Save.
    /// </summary>
    private bool _isSaved = true;
    private Chat _selectedChat;

    public TelegramNotificationViewModel(TelegramNotificationConfiguration telegramNotificationConfiguration, TelegramNotificationService notificationService,
        CustomDialogCoordinator dialogCoordinator, AppData appData)
    {
        Configuration = telegramNotificationConfiguration;
        _notificationService = notificationService;
        _dialogCoordinator = dialogCoordinator;
        _appData = appData;

        SaveCommand = new DelegateCommand(Save, SaveCanExecute);
        ChangedCommand = new DelegateCommand(() =>
        {
            _isSaved = false;
            SaveCommand.RaiseCanExecuteChanged();
            // Refreshes Send Test Message as well, because its enabled state depends on the bot
            // token.
            SendTestMessageCommand.RaiseCanExecuteChanged();
        });
        ShowBotChatsCommand = new DelegateCommand(ShowBotChats);
        // Requires a saved Configuration.Chat, which only Save assigns, so choosing a chat without
        // saving does not enable test messages.
        SendTestMessageCommand = new DelegateCommand(SendTestMessage, () => !string.IsNullOrWhiteSpace(Configuration.BotToken) && Configuration.Chat != null);

        Levels = new ObservableCollection<NotificationLevel>();
        // Every change notification from Levels marks the form unsaved, including those caused by
        // the Loaded and Unloaded handlers.
        Levels.CollectionChanged += (sender, args) => { ChangedCommand.Execute(); };
    }

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand ChangedCommand { get; }

    public DelegateCommand ShowBotChatsCommand { get; }

    public DelegateCommand SendTestMessageCommand { get; }

    public TelegramNotificationConfiguration Configuration { get; }

    public ObservableCollection<Chat> BotChats { get; } = new();

    public ObservableCollection<NotificationLevel> Levels { get; }

    public Chat SelectedChat
    {
        get => _selectedChat;
        set => SetProperty(ref _selectedChat, value);
    }

    protected override void Loaded()
    {
        if (!string.IsNullOrEmpty(Configuration.BotToken))
        {
            ShowBotChats();
        }

        Levels.AddRange(Configuration.NotificationLevels);
    }

    protected override void Unloaded()
    {
        // Empties both lists so the next Loaded does not add chats or levels twice.
        BotChats.Clear();
        Levels.Clear();
    }

    private async void Save()
    {
        if (string.IsNullOrWhiteSpace(Configuration.BotToken))
        {
            // Invalid input is reported by throwing, and the configuration stays unchanged.
            throw new InvalidOperationException("Please provide a Telegram bot token");
        }

        if (SelectedChat == null)
        {
            throw new InvalidOperationException("Please select a chat ID");
        }

        Configuration.NotificationLevels = Levels.ToList();

        _notificationService.Levels = Levels.ToArray();
        _notificationService.InitializeClient(Configuration.BotToken, SelectedChat.Id);
        // Configuration.Chat is assigned and the file written only after this send completes. If
        // the send throws, nothing is persisted and the form stays unsaved.
        await _notificationService.Send("melveVik Notification service has been started");

        Configuration.Chat = SelectedChat;

        var telegramConfigFilePath = _appData.GetPath($"{Settings.Default.TelegramConfigFileName}");
        SafeXmlSerializer.Serialize(Configuration, telegramConfigFilePath);

        _isSaved = true;
        SaveCommand.RaiseCanExecuteChanged();
        SendTestMessageCommand.RaiseCanExecuteChanged();
    }

    private bool SaveCanExecute()
    {
        return !_isSaved && !string.IsNullOrEmpty(Configuration.BotToken) && SelectedChat != null;
    }

    private async void ShowBotChats()
    {
        if (string.IsNullOrEmpty(Configuration.BotToken))
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "Please provide the bot token");
            return;
        }

        var dialogController = await _dialogCoordinator.ShowProgressAsync(this, "Getting Bot Conversations", "Please wait...");
        try
        {
            var newBotChats = await _notificationService.GetChats(Configuration.BotToken);

            BotChats.Clear();
            BotChats.AddRange(newBotChats);
            // Chats are compared with Contains and with == below. Whether a chat returned by the
            // bot counts as the saved one depends on how Chat defines equality.
            if (Configuration.Chat != null && !BotChats.Contains(Configuration.Chat))
            {
                // Keep the previously selected chat in the list even if the bot no longer reports it
                BotChats.Add(Configuration.Chat);
            }

            // Reselects the saved chat. With no saved chat the lookup looks for null, so normally
            // nothing is selected.
            SelectedChat = BotChats.FirstOrDefault(iChat => iChat == Configuration.Chat);
        }
        finally
        {
            if (dialogController.IsOpen)
            {
                await dialogController.CloseAsync();
            }
        }
    }

    private async void SendTestMessage()
    {
        // This checks the saved levels, not the list being edited, so Info must be saved before a
        // test message is allowed.
        if (!Configuration.NotificationLevels.Contains(NotificationLevel.Info))
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "You must select the 'Info' level before sending a test message");
            return;
        }

        var testMessage = await _dialogCoordinator.ShowInputAsync(this, "Message", "Please enter a message, the message level will be info");
        // A cancelled or blank input sends nothing.
        if (string.IsNullOrWhiteSpace(testMessage))
        {
            return;
        }

        await _notificationService.Send(testMessage);
    }
}
