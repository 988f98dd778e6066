/*
 * Stand-in for a MetaTrader 4/5 terminal running the app's expert advisor (EA), speaking the app's
 * loopback TCP protocol. As a slave it connects to 127.0.0.1:{port}, says hello and carries out the
 * app's requests and trade commands (create / modify / close, close_all) on its in-memory orders.
 * As a master it listens on 127.0.0.1:{port} for any number of app clients and answers "orders",
 * "symbols" and "balance_equity". Replies are a bare keyword line, CSV header and rows, then "eof",
 * all ended by CRLF. Typed commands (Execute) open, change and close orders as a trader would.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MetaTraderTerminal;

public class Terminal : IDisposable
{
    private const string TimeFormat = "yyyy.MM.dd HH:mm";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly object _lock = new();
    private readonly List<TerminalOrder> _orders = new();
    private readonly List<string> _received = new();
    private readonly List<TcpClient> _clients = new();
    private CancellationTokenSource _cts;
    private TcpListener _listener;
    private long _nextTicket = 1001;

    public Terminal(TerminalSeed seed)
    {
        Seed = seed;
        Port = seed.Port;
        Balance = seed.Balance;
        Equity = seed.Equity ?? seed.Balance;
    }

    private TerminalSeed Seed { get; }

    private bool IsMt5 => Seed.Platform.Equals("mt5", StringComparison.OrdinalIgnoreCase);

    public bool IsMaster => Seed.Role.Equals("master", StringComparison.OrdinalIgnoreCase);

    /// <summary>The app's port (slave) or the bound listening port (master, known after Start).</summary>
    public int Port { get; private set; }

    public decimal Balance { get; private set; }

    public decimal Equity { get; private set; }

    /// <summary>Slave: the name sent by the app's "0,profile,{name}".</summary>
    public string ProfileName { get; private set; }

    /// <summary>Slave: true while connected to the app (hello sent).</summary>
    public bool IsConnected { get; private set; }

    /// <summary>Copies of the current orders and positions.</summary>
    public IReadOnlyList<TerminalOrder> Orders
    {
        get { lock (_lock) return _orders.Select(order => order.Clone()).ToArray(); }
    }

    /// <summary>Every line received from the app, in order (recorded after it was handled and answered).</summary>
    private IReadOnlyList<string> ReceivedCommands
    {
        get { lock (_lock) return _received.ToArray(); }
    }

    /// <summary>Raised with each line received from the app, after it was handled and answered.</summary>
    private event Action<string> CommandReceived;

    public event Action<string> Log;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        if (IsMaster)
        {
            _listener = new TcpListener(IPAddress.Loopback, Seed.Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoop(_cts.Token);
        }
        else
        {
            _ = SlaveLoop(_cts.Token);
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        lock (_lock)
        {
            _clients.ForEach(client => client.Dispose());
            _clients.Clear();
        }
        IsConnected = false;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Waits for a received line that matches, looking also at the lines received earlier.
    /// Throws TimeoutException.
    /// </summary>
    public async Task<string> WaitForCommandAsync(Func<string, bool> match, TimeSpan timeout)
    {
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(string command)
        {
            if (match(command)) completion.TrySetResult(command);
        }

        CommandReceived += Handler;
        try
        {
            var earlier = ReceivedCommands.FirstOrDefault(match);
            return earlier ?? await completion.Task.WaitAsync(timeout);
        }
        finally
        {
            CommandReceived -= Handler;
        }
    }

    #region Connections

    private async Task SlaveLoop(CancellationToken token)
    {
        // Like the EA, keeps trying to reach the app and reconnects after a disconnection.
        while (!token.IsCancellationRequested)
        {
            var client = new TcpClient();
            lock (_lock) _clients.Add(client);
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, Port, token);
                var stream = client.GetStream();
                await Send(stream, $"connected,{Seed.AccountNumber},{Seed.Platform}", token);
                IsConnected = true;
                Log?.Invoke($"Connected to 127.0.0.1:{Port} as slave {Seed.AccountNumber}");
                await ReadCommands(stream, token);
                Log?.Invoke("Disconnected from the app");
            }
            catch (Exception e) when (e is SocketException or IOException or ObjectDisposedException or OperationCanceledException)
            {
            }
            finally
            {
                IsConnected = false;
                lock (_lock) _clients.Remove(client);
                client.Dispose();
            }

            try
            {
                await Task.Delay(500, token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException)
            {
                return;
            }

            lock (_lock) _clients.Add(client);
            Log?.Invoke("App client connected");
            _ = ServeClient(client, token);
        }
    }

    private async Task ServeClient(TcpClient client, CancellationToken token)
    {
        try
        {
            await ReadCommands(client.GetStream(), token);
        }
        catch (Exception e) when (e is SocketException or IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            lock (_lock) _clients.Remove(client);
            client.Dispose();
            Log?.Invoke("App client disconnected");
        }
    }

    private async Task ReadCommands(NetworkStream stream, CancellationToken token)
    {
        using var reader = new StreamReader(stream, leaveOpen: true);
        string line;
        while ((line = await reader.ReadLineAsync(token)) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;

            // The master is polled with "orders" every 100 ms: not worth a log line each.
            if (!(IsMaster && line == "orders")) Log?.Invoke($"<< {line}");

            var reply = IsMaster ? AnswerMaster(line) : HandleSlave(line);
            if (reply != null) await Send(stream, reply, token);

            lock (_lock)
            {
                _received.Add(line);
                if (_received.Count > 20000) _received.RemoveRange(0, 10000);
            }
            CommandReceived?.Invoke(line);
        }
    }

    private static async Task Send(NetworkStream stream, string message, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(message + "\r\neof\r\n");
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    #endregion

    #region Protocol

    private string AnswerMaster(string line) => line.ToLowerInvariant() switch
    {
        "orders" => OrdersBlock(),
        "symbols" => SymbolsBlock(),
        // The app's client reads equity first in this direction.
        "balance_equity" => $"balance_equity\r\n{Equity.ToString(Inv)},{Balance.ToString(Inv)}",
        _ => null
    };

    private string HandleSlave(string line)
    {
        var f = line.Split(',');
        try
        {
            if (f[0] == "0")
                return HandleRequest(f);

            if (long.Parse(f[0], Inv) != Seed.AccountNumber)
                throw new InvalidOperationException($"command for account {f[0]} reached account {Seed.AccountNumber}");

            switch (f[1].ToLowerInvariant())
            {
                case "create": CreateFromApp(f); break;
                case "modify": ModifyFromApp(f); break;
                case "close": CloseFromApp(f); break;
                default: throw new InvalidOperationException($"unknown command {f[1]}");
            }
            return null;
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or IndexOutOfRangeException or OverflowException)
        {
            Log?.Invoke($"Error: {e.Message}");
            return $"{Seed.AccountNumber},error,{e.Message.Replace(',', ';')} ({line.Replace(',', ' ')})";
        }
    }

    private string HandleRequest(string[] f)
    {
        switch (f[1].ToLowerInvariant())
        {
            case "profile":
                ProfileName = string.Join(",", f.Skip(2));
                return null;
            case "symbols":
                return SymbolsBlock();
            case "orders":
                return OrdersBlock();
            case "balance_equity":
                return $"balance_equity\r\n{Balance.ToString(Inv)},{Equity.ToString(Inv)}";
            case "order_volume":
                // Positions first; no matching order => no reply, so the app sizes the close itself.
                var matches = Matches(IdMatch(f[2], f[3]), false);
                return matches.Count == 0 ? null : $"order_volume\r\n{f[3]},{matches.Sum(order => order.Volume).ToString(Inv)}";
            case "close_all":
                lock (_lock) _orders.Clear();
                return null;
            default:
                throw new InvalidOperationException($"unknown request {f[1]}");
        }
    }

    /// <summary>MT4: MagicNumber = intId or Comment = positionId; MT5: MagicNumber = positionId.</summary>
    private Func<TerminalOrder, bool> IdMatch(string intId, string positionId) => IsMt5
        ? order => order.MagicNumber.ToString(Inv) == positionId
        : order => order.MagicNumber.ToString(Inv) == intId || order.Comment == positionId;

    private Func<TerminalOrder, bool> AppOrderMatch(string[] f) => IsMt5 ? IdMatch(null, f[2]) : IdMatch(f[2], f[3]);

    /// <summary>Matching orders of the preferred kind (pending or not), else the other matching ones.</summary>
    private List<TerminalOrder> Matches(Func<TerminalOrder, bool> match, bool pending)
    {
        lock (_lock)
        {
            var all = _orders.Where(match).ToList();
            var preferred = all.Where(order => order.IsPending == pending).ToList();
            return preferred.Count > 0 ? preferred : all;
        }
    }

    private void CreateFromApp(string[] f)
    {
        // MT4: ...,{sl},{tp},{intId},{positionId}[,{price}[,{exp}]]
        // MT5: ...,{sl},{tp},{positionId}[,{price},{limitPrice}[,{exp}]]
        var type = TypeOf(f[3], f[4]);
        var next = IsMt5 ? 10 : 11;
        var price = f.Length > next ? Double(f[next]) : 0;
        var limitPrice = IsMt5 && f.Length > 11 ? Double(f[11]) : 0;
        DateTime? expiry = f.Length > 12 && f[12].Length > 0 ? DateTime.ParseExact(f[12], TimeFormat, Inv) : null;
        var positionId = IsMt5 ? f[9] : f[10];
        AddOrder(f[2], type, Decimal(f[5]), price, Double(f[7]), Double(f[8]), long.Parse(f[9], Inv), positionId, expiry, limitPrice);
    }

    private void ModifyFromApp(string[] f)
    {
        // MT4: {intId},{positionId},{sl|-1},{tp|-1}[,{price}[,{exp}]]
        // MT5: {positionId},{type},{sl|-1},{tp|-1}[,{price},{limitPrice}[,{exp}]]
        var pending = f.Length > 6;
        var orders = Matches(AppOrderMatch(f), pending);
        if (orders.Count == 0) throw new InvalidOperationException("no order to modify");

        var stopLoss = Double(f[4]);
        var takeProfit = Double(f[5]);
        var expiryIndex = IsMt5 ? 8 : 7;
        lock (_lock)
        {
            foreach (var order in orders)
            {
                if (stopLoss != -1) order.StopLoss = stopLoss;
                if (takeProfit != -1) order.TakeProfit = takeProfit;
                if (!order.IsPending || !pending) continue;

                order.Price = Double(f[6]);
                if (IsMt5 && f.Length > 7 && f[7].Length > 0) order.StopLimitPrice = Double(f[7]);
                if (f.Length > expiryIndex && f[expiryIndex].Length > 0) order.ExpiryTime = DateTime.ParseExact(f[expiryIndex], TimeFormat, Inv);
            }
        }
    }

    private void CloseFromApp(string[] f)
    {
        // Cancel: {acct},close,{ids} (4 fields); close / partial close: + ,{lots},{symbol},{slip} (7 fields).
        var isCancel = f.Length == 4;
        var orders = Matches(AppOrderMatch(f), isCancel);
        if (orders.Count == 0) throw new InvalidOperationException("no order to close");

        lock (_lock)
        {
            var lots = isCancel ? decimal.MaxValue : Decimal(f[4]);
            foreach (var order in orders)
            {
                if (lots <= 0) break;
                var closed = order.IsPending ? order.Volume : Math.Min(lots, order.Volume);
                CloseLots(order, closed);
                lots -= closed;
            }
        }
    }

    #endregion

    #region Trading

    /// <summary>Opens a market position at the symbol's seed price.</summary>
    public TerminalOrder Open(string symbol, bool buy, decimal lots, double stopLoss = 0, double takeProfit = 0) =>
        AddOrder(symbol, buy ? OrderType.BuyMarket : OrderType.SellMarket, lots, 0, stopLoss, takeProfit, 0, "", null, 0);

    /// <summary>Places a pending order; stopLimitPrice is for MT5 stop-limit orders (0 = price).</summary>
    public TerminalOrder Pending(string symbol, OrderType type, decimal lots, double price, double stopLoss = 0, double takeProfit = 0, double stopLimitPrice = 0)
    {
        if (type is OrderType.BuyMarket or OrderType.SellMarket) throw new InvalidOperationException("not a pending order type");
        return AddOrder(symbol, type, lots, price, stopLoss, takeProfit, 0, "", null, stopLimitPrice);
    }

    /// <summary>Sets stop loss and take profit (0 = none) and, for a pending order, its price.</summary>
    public void Modify(long ticket, double stopLoss, double takeProfit, double? price = null)
    {
        lock (_lock)
        {
            var order = Find(ticket);
            // The new levels are stored as given. A real MetaTrader terminal rejects a stop loss
            // or take profit on the wrong side of the price, or one closer to it than the broker's
            // minimum distance.
            order.StopLoss = stopLoss;
            order.TakeProfit = takeProfit;
            if (price == null) return;
            if (!order.IsPending) throw new InvalidOperationException("the price of a position cannot change");
            order.Price = price.Value;
        }
    }

    /// <summary>
    /// Closes a position (all or some lots) or deletes a pending order. Returns what is left of a
    /// partly closed position: on MT4 a new ticket with Comment "from #ticket", on MT5 the same ticket.
    /// </summary>
    public TerminalOrder Close(long ticket, decimal? lots = null)
    {
        lock (_lock)
        {
            var order = Find(ticket);
            if (lots != null && order.IsPending) throw new InvalidOperationException("a pending order cannot be closed in part");
            if (lots <= 0) throw new InvalidOperationException("lots must be positive");
            return CloseLots(order, lots ?? order.Volume)?.Clone();
        }
    }

    /// <summary>
    /// Balance and equity change only through this call. Equity then stays at the given value
    /// whatever the open positions do. In a real MetaTrader terminal, equity is the balance plus
    /// floating profit and moves with prices.
    /// </summary>
    public void SetBalance(decimal balance, decimal? equity = null)
    {
        Balance = balance;
        Equity = equity ?? balance;
    }

    private TerminalOrder AddOrder(string symbolName, OrderType type, decimal lots, double price, double stopLoss, double takeProfit,
        long magic, string comment, DateTime? expiry, double stopLimitPrice)
    {
        var symbol = Seed.Symbols.FirstOrDefault(s => s.Name.Equals(symbolName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"unknown symbol {symbolName}");
        if (IsMt5 ? symbol.TradeMode == 0 : !symbol.TradeAllowed) throw new InvalidOperationException($"trading {symbol.Name} is disabled");
        if (!IsMt5 && type is OrderType.BuyStopLimit or OrderType.SellStopLimit) throw new InvalidOperationException("MetaTrader 4 has no stop-limit orders");
        // Only the volume range is checked here. A real terminal also rejects a volume that is not
        // a multiple of the symbol's lot step, and an order that needs more margin than is free.
        if (lots < symbol.MinLot || lots > symbol.MaxLot) throw new InvalidOperationException($"volume {lots} is outside {symbol.MinLot}-{symbol.MaxLot}");

        // Pending orders are only stored. None is ever triggered by price or removed at its
        // ExpiryTime. A real terminal opens a pending order when its price is reached and deletes
        // it once it expires.
        var isPending = type is not (OrderType.BuyMarket or OrderType.SellMarket);
        if (isPending && price <= 0) throw new InvalidOperationException("a pending order needs a price");

        // A market order takes the symbol's fixed seed price, not the current ask or bid as in a
        // real terminal. OpenTime is this machine's local time rather than the trade server's
        // time.
        var order = new TerminalOrder
        {
            Type = type,
            MagicNumber = magic,
            Symbol = symbol.Name,
            StopLoss = stopLoss,
            TakeProfit = takeProfit,
            Price = isPending ? price : symbol.Price,
            Volume = lots,
            OpenTime = DateTime.Now,
            ExpiryTime = expiry,
            StopLimitPrice = type is OrderType.BuyStopLimit or OrderType.SellStopLimit ? (stopLimitPrice > 0 ? stopLimitPrice : price) : 0,
            Comment = comment
        };
        lock (_lock)
        {
            order.Ticket = _nextTicket++;
            _orders.Add(order);
        }
        Log?.Invoke($"Opened #{order.Ticket} {order.Type} {order.Volume} {order.Symbol} at {order.Price.ToString(Inv)}");
        return order.Clone();
    }

    /// <summary>Under the lock: removes the order, or on a partial close keeps the rest (MT4: new ticket).</summary>
    private TerminalOrder CloseLots(TerminalOrder order, decimal lots)
    {
        // Closing removes lots without realising any profit or loss, so Balance stays unchanged.
        // In a real terminal, a closed position's result is added to the balance.
        var index = _orders.IndexOf(order);
        _orders.RemoveAt(index);
        Log?.Invoke($"Closed {(lots < order.Volume ? lots.ToString(Inv) + " lots of " : "")}#{order.Ticket}");
        if (order.IsPending || lots >= order.Volume) return null;

        var rest = order.Clone();
        rest.Volume = order.Volume - lots;
        if (!IsMt5)
        {
            rest.Ticket = _nextTicket++;
            rest.Comment = $"from #{order.Ticket}";
        }
        _orders.Insert(index, rest);
        return rest;
    }

    private TerminalOrder Find(long ticket) =>
        _orders.FirstOrDefault(order => order.Ticket == ticket) ?? throw new InvalidOperationException($"no order #{ticket}");

    private static OrderType TypeOf(string type, string side)
    {
        var code = type.ToLowerInvariant() switch
        {
            "market" => 0,
            "limit" => 2,
            "stop" => 4,
            "stoplimit" => 6,
            _ => throw new InvalidOperationException($"unknown order type {type}")
        };
        return side.ToLowerInvariant() switch
        {
            "buy" => (OrderType)code,
            "sell" => (OrderType)(code + 1),
            _ => throw new InvalidOperationException($"unknown trade side {side}")
        };
    }

    #endregion

    #region Replies

    private string OrdersBlock()
    {
        var text = new StringBuilder("orders\r\nTicket,Type,MagicNumber,Symbol,StopLoss,TakeProfit,Price,Volume,OpenTime,ExpiryTime,StopLimitPrice,Comment");
        foreach (var o in Orders)
        {
            text.Append("\r\n").AppendJoin(',', o.Ticket.ToString(Inv), ((int)o.Type).ToString(Inv), o.MagicNumber.ToString(Inv), Csv(o.Symbol),
                o.StopLoss.ToString(Inv), o.TakeProfit.ToString(Inv), o.Price.ToString(Inv), o.Volume.ToString(Inv),
                o.OpenTime.ToString(TimeFormat, Inv), o.ExpiryTime?.ToString(TimeFormat, Inv) ?? "", o.StopLimitPrice.ToString(Inv), Csv(o.Comment));
        }
        return text.ToString();
    }

    private string SymbolsBlock()
    {
        var text = new StringBuilder("symbols\r\nName,Digits,TickSize,TickValue,LotSize,MinLot,MaxLot,LotsStep,InitialMargin,MarginMaintenance,MarginHedged,");
        text.Append(IsMt5 ? "TradeMode" : "MarginRequired,TradeAllowed");
        foreach (var s in Seed.Symbols)
        {
            text.Append("\r\n").AppendJoin(',', Csv(s.Name), s.Digits.ToString(Inv), s.TickSize.ToString(Inv), s.TickValue.ToString(Inv), s.LotSize.ToString(Inv),
                s.MinLot.ToString(Inv), s.MaxLot.ToString(Inv), s.LotsStep.ToString(Inv), s.InitialMargin.ToString(Inv),
                s.MarginMaintenance.ToString(Inv), s.MarginHedged.ToString(Inv));
            text.Append(',').Append(IsMt5 ? s.TradeMode.ToString(Inv) : $"{s.MarginRequired.ToString(Inv)},{(s.TradeAllowed ? "true" : "false")}");
        }
        return text.ToString();
    }

    private static string Csv(string value) =>
        value.IndexOfAny(new[] { ',', '"' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    private static double Double(string text) => text.Length == 0 ? 0 : double.Parse(text, Inv);

    private static decimal Decimal(string text) => decimal.Parse(text, Inv);

    #endregion

    #region Console

    public const string Help =
        "open <symbol> <buy|sell> <lots> [sl] [tp]\n" +
        "pending <symbol> <buylimit|selllimit|buystop|sellstop|buystoplimit|sellstoplimit> <lots> <price[/limitPrice]> [sl] [tp]\n" +
        "modify <ticket> <sl> <tp> [price]   (0 = no level)\n" +
        "close <ticket> [lots]\n" +
        "balance <value> [equity]\n" +
        "list\n" +
        "help\n" +
        "exit";

    /// <summary>Runs one typed console command and returns its output (errors as "error: ...").</summary>
    public string Execute(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (a.Length == 0) return "";
        double Opt(int i) => a.Length > i ? Double(a[i]) : 0;
        try
        {
            switch (a[0].ToLowerInvariant())
            {
                case "open":
                    var side = a[2].ToLowerInvariant();
                    if (side is not ("buy" or "sell")) throw new InvalidOperationException("side must be buy or sell");
                    return Describe(Open(a[1], side == "buy", Decimal(a[3]), Opt(4), Opt(5)));
                case "pending":
                    if (!Enum.TryParse<OrderType>(a[2], true, out var type) || int.TryParse(a[2], out _))
                        throw new InvalidOperationException($"unknown order type {a[2]}");
                    var prices = a[4].Split('/');
                    return Describe(Pending(a[1], type, Decimal(a[3]), Double(prices[0]), Opt(5), Opt(6), prices.Length > 1 ? Double(prices[1]) : 0));
                case "modify":
                    Modify(long.Parse(a[1], Inv), Double(a[2]), Double(a[3]), a.Length > 4 ? Double(a[4]) : (double?)null);
                    return "modified";
                case "close":
                    var rest = Close(long.Parse(a[1], Inv), a.Length > 2 ? Decimal(a[2]) : null);
                    return rest == null ? "closed" : "left: " + Describe(rest);
                case "balance":
                    SetBalance(Decimal(a[1]), a.Length > 2 ? Decimal(a[2]) : null);
                    return $"balance {Balance.ToString(Inv)} equity {Equity.ToString(Inv)}";
                case "list":
                    return List();
                case "help":
                    return Help;
                default:
                    return "error: unknown command, type help";
            }
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or IndexOutOfRangeException or OverflowException)
        {
            return "error: " + e.Message;
        }
    }

    private string List()
    {
        var text = new StringBuilder();
        text.Append($"{Seed.Platform} {Seed.Role} #{Seed.AccountNumber} port {Port}{(IsMaster ? "" : IsConnected ? " connected" : " not connected")}");
        text.Append($" balance {Balance.ToString(Inv)} equity {Equity.ToString(Inv)}");
        foreach (var order in Orders)
            text.Append('\n').Append(Describe(order));
        return text.ToString();
    }

    private static string Describe(TerminalOrder o) =>
        $"#{o.Ticket} {o.Type} {o.Symbol} {o.Volume.ToString(Inv)} at {o.Price.ToString(Inv)} sl {o.StopLoss.ToString(Inv)} tp {o.TakeProfit.ToString(Inv)}" +
        $"{(o.StopLimitPrice != 0 ? " limit " + o.StopLimitPrice.ToString(Inv) : "")}{(o.ExpiryTime != null ? " expires " + o.ExpiryTime.Value.ToString(TimeFormat, Inv) : "")}" +
        $" magic {o.MagicNumber} comment '{o.Comment}'";

    #endregion
}
