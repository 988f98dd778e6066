/*
 * Stand-in for the Telegram Bot API server (https://core.telegram.org/bots/api), on loopback only.
 * Serves POST/GET /bot<token>/<method> for getMe, getUpdates and sendMessage with the API's
 * {"ok":...,"result":...} JSON. Users "write" to the bot through Write (console command or test),
 * which queues an update; getUpdates returns the queued updates from the requested offset on and
 * forgets the older ones, as the real API does. sendMessage only reaches chats that wrote to the bot.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelegramBotApi;

/// <summary>
/// Each request from AcceptLoop gets its own task. Handle reads the body, sends a
/// /bot&lt;token&gt;/&lt;method&gt; path to Dispatch with the JSON body and query parameters
/// merged, and answers 400 on parse errors. Write and Dispatch share the update queue, the chat
/// table and the sent list under _lock.
/// </summary>
public record SentMessage(long ChatId, string Text);

public class BotApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly TextWriter _log;
    private readonly object _lock = new();
    private readonly List<JsonObject> _updates = new();
    private readonly Dictionary<long, JsonObject> _chats = new();
    private readonly List<SentMessage> _sentMessages = new();
    private int _nextUpdateId = 1;
    private int _nextMessageId = 1;

    public BotApiServer(int port, TextWriter? log = null)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _log = log ?? TextWriter.Null;
    }

    public string BaseUrl { get; }

    public IReadOnlyList<SentMessage> SentMessages
    {
        get { lock (_lock) return _sentMessages.ToList(); }
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>
    /// Simulates a user (positive id) or group (negative id) sending text to the bot.
    /// </summary>
    public void Write(long chatId, string name, string text)
    {
        lock (_lock)
        {
            var chat = chatId < 0
                ? new JsonObject { ["id"] = chatId, ["type"] = "group", ["title"] = name }
                : new JsonObject { ["id"] = chatId, ["type"] = "private", ["first_name"] = name, ["username"] = name };
            _chats[chatId] = chat;
            var from = new JsonObject { ["id"] = Math.Abs(chatId), ["is_bot"] = false, ["first_name"] = name };
            _updates.Add(new JsonObject
            {
                ["update_id"] = _nextUpdateId++,
                ["message"] = NewMessage(chat, from, text)
            });
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
        var path = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
        _log.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body}");

        int status;
        JsonObject response;
        try
        {
            (status, response) = path.Length == 2 && path[0].StartsWith("bot") && path[0].Contains(':')
                ? Dispatch(path[0][3..], path[1], ReadParameters(context.Request, body))
                : (404, Error(404, "Not Found"));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            (status, response) = (400, Error(400, "Bad Request: " + exception.Message));
        }

        var bytes = Encoding.UTF8.GetBytes(response.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private (int, JsonObject) Dispatch(string token, string method, JsonObject parameters)
    {
        lock (_lock)
        {
            switch (method.ToLowerInvariant())
            {
                case "getme":
                    // getMe gives a fixed name and username whatever the token, unlike the real
                    // API, which returns the bot's own.
                    return (200, Ok(BotUser(token)));
                case "getupdates":
                    // getUpdates here answers at once and ignores any timeout, so unlike the real
                    // API it never long-polls; limit is also not held to 1–100.
                    var offset = Number(parameters["offset"]) ?? 0;
                    var limit = Number(parameters["limit"]) ?? 100;
                    if (offset > 0)
                    {
                        _updates.RemoveAll(update => update["update_id"]!.GetValue<int>() < offset);
                    }

                    return (200, Ok(new JsonArray(_updates.Take(limit).Select(u => (JsonNode)u.DeepClone()).ToArray())));
                case "sendmessage":
                    var text = parameters["text"]?.ToString();
                    if (string.IsNullOrEmpty(text))
                    {
                        return (400, Error(400, "Bad Request: message text is empty"));
                    }

                    if (!long.TryParse(parameters["chat_id"]?.ToString(), out var chatId) || !_chats.TryGetValue(chatId, out var chat))
                    {
                        return (400, Error(400, "Bad Request: chat not found"));
                    }

                    _sentMessages.Add(new SentMessage(chatId, text));
                    _log.WriteLine($"sent to {chatId}: {text}");
                    return (200, Ok(NewMessage(chat, BotUser(token), text)));
                default:
                    return (404, Error(404, "Not Found: method not found"));
            }
        }
    }

    private JsonObject NewMessage(JsonObject chat, JsonObject from, string text)
    {
        return new JsonObject
        {
            ["message_id"] = _nextMessageId++,
            ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["chat"] = chat.DeepClone(),
            ["from"] = from,
            ["text"] = text
        };
    }

    private static JsonObject BotUser(string token)
    {
        return new JsonObject
        {
            ["id"] = long.TryParse(token.Split(':')[0], out var id) ? id : 0,
            ["is_bot"] = true,
            ["first_name"] = "Bot",
            ["username"] = "stand_in_bot"
        };
    }

    private static JsonObject ReadParameters(HttpListenerRequest request, string body)
    {
        var parameters = new JsonObject();
        if (request.ContentType?.Contains("json") == true && !string.IsNullOrWhiteSpace(body))
        {
            parameters = JsonNode.Parse(body)!.AsObject();
        }

        foreach (var key in request.QueryString.AllKeys.OfType<string>())
        {
            parameters[key] = JsonValue.Create(request.QueryString[key]);
        }

        return parameters;
    }

    private static int? Number(JsonNode? node) => node == null ? null : int.Parse(node.ToString());

    private static JsonObject Ok(JsonNode result) => new() { ["ok"] = true, ["result"] = result };

    private static JsonObject Error(int code, string description) =>
        new() { ["ok"] = false, ["error_code"] = code, ["description"] = description };
}
