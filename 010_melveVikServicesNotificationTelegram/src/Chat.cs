/*
 * A Telegram chat the bot can write to, as saved in the notification settings (XML). Two chats are
 * equal when their ids are equal, whatever their display names.
 */
namespace melveVik.Services.Notification.Telegram;

public class Chat
{
    public long Id { get; set; }

    public string Name { get; set; }

    public override bool Equals(object? obj) => obj is Chat chat && chat.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();

    public override string ToString() => $"{Name} ({Id})";

    public static bool operator ==(Chat? left, Chat? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(Chat? left, Chat? right) => !(left == right);
}
