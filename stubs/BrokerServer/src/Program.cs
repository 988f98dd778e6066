/*
 * BrokerServer: stand-in for the broker platform's Open API server (the app reaches it through
 * stubs/OpenAPI and stubs/OpenAPI.Net; nothing here contacts the real platform).
 *
 * Start:   dotnet run --project stubs/BrokerServer -- <seed.json> [livePort] [demoPort] [host]
 *          defaults: ports from OPENAPI_LIVE_PORT / OPENAPI_DEMO_PORT (else 5035 / 5036), host 127.0.0.1.
 *          The app finds the server through the same variables (OPENAPI_HOST, OPENAPI_LIVE_PORT,
 *          OPENAPI_DEMO_PORT), so start both with the same values. Example: stubs/BrokerServer/seed.example.json
 *
 * Wire:    TCP; every message is a 4-byte big-endian length followed by a ProtoMessage envelope
 *          {payloadType, payload, clientMsgId}; answers repeat the request's clientMsgId, events have none.
 *          Live accounts are served on the live port, demo accounts on the demo port.
 *
 * Seed (JSON, property names case-insensitive):
 *   assets:  [{ id, name, displayName?, digits? }]
 *   symbols: [{ id, name, baseAsset, quoteAsset (asset names), digits, pipPosition, lotSize, minVolume,
 *               maxVolume, stepVolume (all volumes in 1/100 units: 1 lot EURUSD = 10000000), bid, ask }]
 *   users:   [{ userId, authCode, accessToken, refreshToken,
 *               accounts: [{ id, login, live (bool), balance (money), depositAsset (name), leverage,
 *                            brokerName, type ("hedged" | "netted"), symbols? (names; default all) }] }]
 *   The auth code is what a person pastes into the app after "authorizing"; an unknown code is refused.
 *   A token refresh issues new tokens and invalidates the old access token.
 *
 * Console commands (volumes in lots, prices as decimals, "-" for no level):
 *   open <account> <symbol> <buy|sell> <lots> [label]                 market order
 *   sltp <account> <positionId> <sl|-> <tp|->                          set or remove stop loss / take profit
 *   pending <account> <symbol> <limit|stop|stoplimit> <buy|sell> <lots> <price> [sl|-] [tp|-] [label]
 *   amend <account> <orderId> <price> [lots|-] [sl|-] [tp|-]           change a pending order ("-" keeps the value)
 *   cancel <account> <orderId>                                         cancel a pending order
 *   close <account> <positionId> [lots]                                close fully or partially
 *   price <symbol> <bid> <ask>                                         move a price (triggers orders and stops)
 *   list [account]                                                     balances, positions, orders, prices
 *   help | quit
 */
using System.Globalization;
using BrokerServer;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: BrokerServer <seed.json> [livePort] [demoPort] [host]");
    return 1;
}

var livePort = args.Length > 1 ? int.Parse(args[1]) : OpenApiSettings.LivePort;
var demoPort = args.Length > 2 ? int.Parse(args[2]) : OpenApiSettings.DemoPort;
var host = args.Length > 3 ? args[3] : OpenApiSettings.Host;

using var server = Server.Start(Seed.Load(args[0]), host, livePort, demoPort);
Console.WriteLine($"Open API stand-in listening on {host}: live {server.LivePort}, demo {server.DemoPort}. Type 'help'.");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;

    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "open":
                Console.WriteLine($"position {server.OpenMarket(Long(1), words[2], Side(3), Number(4), Optional(5))}");
                break;
            case "sltp":
                server.SetStopLossTakeProfit(Long(1), Long(2), Level(3), Level(4));
                break;
            case "pending":
                var type = words[3].ToLowerInvariant() switch
                {
                    "limit" => ProtoOAOrderType.Limit,
                    "stop" => ProtoOAOrderType.Stop,
                    "stoplimit" => ProtoOAOrderType.StopLimit,
                    _ => throw new FormatException("type must be limit, stop or stoplimit")
                };
                Console.WriteLine($"order {server.PlacePending(Long(1), words[2], type, Side(4), Number(5), Number(6), Level(7), Level(8), Optional(9))}");
                break;
            case "amend":
                server.AmendPending(Long(1), Long(2), Number(3), Level(4), Level(5), Level(6));
                break;
            case "cancel":
                server.CancelPending(Long(1), Long(2));
                break;
            case "close":
                server.ClosePosition(Long(1), Long(2), Level(3));
                break;
            case "price":
                server.SetPrice(words[1], Number(2), Number(3));
                break;
            case "list":
                Console.Write(server.Describe(words.Length > 1 ? Long(1) : null));
                break;
            case "help":
                Console.WriteLine("open <account> <symbol> <buy|sell> <lots> [label] | sltp <account> <positionId> <sl|-> <tp|-> |\n" +
                                  "pending <account> <symbol> <limit|stop|stoplimit> <buy|sell> <lots> <price> [sl|-] [tp|-] [label] |\n" +
                                  "amend <account> <orderId> <price> [lots|-] [sl|-] [tp|-] | cancel <account> <orderId> |\n" +
                                  "close <account> <positionId> [lots] | price <symbol> <bid> <ask> | list [account] | quit");
                break;
            case "quit":
            case "exit":
                return 0;
            default:
                Console.WriteLine("unknown command; type 'help'");
                break;
        }
    }
    catch (Exception exception) when (exception is InvalidOperationException or FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine($"error: {exception.Message}");
    }

    long Long(int index) => long.Parse(words[index], CultureInfo.InvariantCulture);

    double Number(int index) => double.Parse(words[index], CultureInfo.InvariantCulture);

    double? Level(int index) => index < words.Length && words[index] != "-" ? Number(index) : null;

    string Optional(int index) => index < words.Length ? words[index] : null;

    ProtoOATradeSide Side(int index) => words[index].ToLowerInvariant() switch
    {
        "buy" => ProtoOATradeSide.Buy,
        "sell" => ProtoOATradeSide.Sell,
        _ => throw new FormatException("side must be buy or sell")
    };
}

return 0;
