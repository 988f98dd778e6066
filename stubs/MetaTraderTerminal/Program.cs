/*
 * Stand-in for a MetaTrader 4/5 terminal running the app's expert advisor (master or slave EA):
 * reads the seed (a JSON file and/or options), starts a Terminal and passes typed console commands
 * to it. Usage:
 *   MetaTraderTerminal [seed.json] [--account N] [--platform mt4|mt5] [--role master|slave]
 *                      [--port N] [--balance X] [--equity X] [--symbol NAME[:digits[:minLot[:maxLot[:lotStep[:price]]]]]]...
 */
using System.Globalization;
using MetaTraderTerminal;

var seed = new TerminalSeed();
var inv = CultureInfo.InvariantCulture;
try
{
    for (var i = 0; i < args.Length; i++)
    {
        switch (args[i])
        {
            case "--account": seed.AccountNumber = long.Parse(args[++i], inv); break;
            case "--platform": seed.Platform = args[++i].ToLowerInvariant(); break;
            case "--role": seed.Role = args[++i].ToLowerInvariant(); break;
            case "--port": seed.Port = int.Parse(args[++i], inv); break;
            case "--balance": seed.Balance = decimal.Parse(args[++i], inv); break;
            case "--equity": seed.Equity = decimal.Parse(args[++i], inv); break;
            case "--symbol": seed.Symbols.Add(SymbolSeed.Parse(args[++i])); break;
            default:
                if (args[i].StartsWith("--")) throw new FormatException($"unknown option {args[i]}");
                seed = TerminalSeed.Load(args[i]);
                break;
        }
    }
    if (seed.Platform is not ("mt4" or "mt5") || seed.Role is not ("master" or "slave"))
        throw new FormatException("platform must be mt4 or mt5, role master or slave");
}
catch (Exception e) when (e is FormatException or IOException or IndexOutOfRangeException or System.Text.Json.JsonException)
{
    Console.Error.WriteLine($"error: {e.Message}");
    return 2;
}

using var terminal = new Terminal(seed);
terminal.Log += message => Console.WriteLine(message);
terminal.Start();
Console.WriteLine($"{seed.Platform} {seed.Role} terminal #{seed.AccountNumber}, " +
                  $"{(terminal.IsMaster ? "listening on" : "connecting to")} 127.0.0.1:{terminal.Port}, {seed.Symbols.Count} symbols. Type help.");

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() is "exit" or "quit") return 0;
    var output = terminal.Execute(line);
    if (output.Length > 0) Console.WriteLine(output);
}

// No console input (run in the background): serve until Ctrl+C or SIGTERM.
var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();
stopped.Wait();
return 0;
