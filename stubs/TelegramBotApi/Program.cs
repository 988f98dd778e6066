/*
 * Console host for the Telegram Bot API stand-in. Usage:
 *   TelegramBotApi [port] [chatId:name ...]
 * port defaults to 8081 (bound to 127.0.0.1); each chatId:name seeds a chat that wrote "/start".
 * Commands on standard input: write <chatId> <name> <text>, sent, quit.
 */
using TelegramBotApi;

var port = args.Length > 0 ? int.Parse(args[0]) : 8081;
using var server = new BotApiServer(port, Console.Out);
foreach (var seed in args.Skip(1))
{
    var parts = seed.Split(':', 2);
    server.Write(long.Parse(parts[0]), parts[1], "/start");
}

server.Start();
Console.WriteLine($"Telegram Bot API stand-in listening on {server.BaseUrl}");

while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 4 && parts[0] == "write" && long.TryParse(parts[1], out var chatId))
    {
        server.Write(chatId, parts[2], parts[3]);
    }
    else if (parts.Length == 1 && parts[0] == "sent")
    {
        foreach (var message in server.SentMessages)
        {
            Console.WriteLine($"{message.ChatId}: {message.Text}");
        }
    }
    else if (parts.Length == 1 && parts[0] == "quit")
    {
        return;
    }
    else
    {
        Console.WriteLine("commands: write <chatId> <name> <text> | sent | quit");
    }
}

// Standard input closed (e.g. started in the background): keep serving.
await Task.Delay(Timeout.Infinite);
