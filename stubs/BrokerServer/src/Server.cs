/*
 * Stand-in for the broker platform's Open API server: listens on a live and a demo loopback port,
 * speaks the length-prefixed ProtoMessage protocol of stubs/OpenAPI.Net, answers the requests of
 * the OpenAPI service stand-in and pushes execution and error events to the connections on
 * which an account is authorized. Trading itself is in Trading.cs.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Google.Protobuf;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace BrokerServer
{
    public sealed partial class Server : IDisposable
    {
        /// <summary>
        /// The lifetime is only reported as ExpiresIn; nothing in this stub checks it, so its
        /// tokens never expire. The real Open API server refuses an access token once it has
        /// expired.
        /// </summary>
        private const long TokenLifetimeSeconds = 30 * 24 * 3600;

        private readonly object _lock = new();
        private readonly List<ProtoOAAsset> _assets;
        private readonly List<SymbolState> _symbols;
        private readonly List<UserState> _users = new();
        private readonly Dictionary<long, AccountState> _accounts = new();
        private readonly List<Session> _sessions = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly List<TcpListener> _listeners = new();
        private long _lastId = 100_000;

        private Server(Seed seed)
        {
            _assets = seed.Assets.Select(asset => new ProtoOAAsset
            {
                AssetId = asset.Id, Name = asset.Name, DisplayName = asset.DisplayName ?? asset.Name, Digits = asset.Digits
            }).ToList();
            _symbols = seed.Symbols.Select(symbol => new SymbolState
            {
                Seed = symbol, BaseAssetId = AssetId(symbol.BaseAsset), QuoteAssetId = AssetId(symbol.QuoteAsset), Bid = symbol.Bid, Ask = symbol.Ask
            }).ToList();

            foreach (var seedUser in seed.Users)
            {
                var user = new UserState
                {
                    UserId = seedUser.UserId, AuthCode = seedUser.AuthCode, AccessToken = seedUser.AccessToken, RefreshToken = seedUser.RefreshToken
                };
                _users.Add(user);

                foreach (var seedAccount in seedUser.Accounts)
                {
                    // Every account gets a registration time of thirty days before the server
                    // started, whatever the seed holds. The real server reports when the account
                    // was actually registered.
                    var account = new AccountState
                    {
                        Id = seedAccount.Id,
                        Login = seedAccount.Login,
                        IsLive = seedAccount.Live,
                        IsNetted = string.Equals(seedAccount.Type, "netted", StringComparison.OrdinalIgnoreCase),
                        Balance = (long)Math.Round(seedAccount.Balance * 100),
                        DepositAssetId = AssetId(seedAccount.DepositAsset),
                        Leverage = seedAccount.Leverage,
                        BrokerName = seedAccount.BrokerName,
                        RegistrationTimestamp = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeMilliseconds(),
                        Owner = user,
                        Symbols = seedAccount.Symbols.Count == 0
                            ? _symbols.ToList()
                            : _symbols.Where(symbol => seedAccount.Symbols.Contains(symbol.Name, StringComparer.OrdinalIgnoreCase)).ToList()
                    };
                    account.CashFlow.Add(new ProtoOADepositWithdraw
                    {
                        OperationType = ProtoOAChangeBalanceType.BalanceDeposit,
                        BalanceHistoryId = NextId(),
                        Balance = account.Balance,
                        Delta = account.Balance,
                        Equity = account.Balance,
                        BalanceVersion = 1,
                        ChangeBalanceTimestamp = account.RegistrationTimestamp,
                        ExternalNote = "Initial deposit"
                    });
                    user.Accounts.Add(account);
                    _accounts.Add(account.Id, account);
                }
            }
        }

        public int LivePort { get; private set; }

        public int DemoPort { get; private set; }

        /// <summary>Starts a server; port 0 picks a free port (read LivePort/DemoPort afterwards).</summary>
        public static Server Start(Seed seed, string host = "127.0.0.1", int livePort = 0, int demoPort = 0)
        {
            var server = new Server(seed);
            server.LivePort = server.Listen(host, livePort, true);
            server.DemoPort = server.Listen(host, demoPort, false);
            return server;
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listeners.ForEach(listener => listener.Stop());
            lock (_lock)
            {
                _sessions.ForEach(session => session.Client.Dispose());
                _sessions.Clear();
            }
        }

        private long NextId() => ++_lastId;

        private long AssetId(string name) =>
            _assets.FirstOrDefault(asset => string.Equals(asset.Name, name, StringComparison.OrdinalIgnoreCase))?.AssetId
            ?? throw new InvalidOperationException($"Unknown asset {name} in the seed");

        private int Listen(string host, int port, bool isLive)
        {
            // This stub listens on plain TCP without TLS. The real Open API server accepts only
            // TLS connections.
            var listener = new TcpListener(IPAddress.Parse(host), port);
            listener.Start();
            _listeners.Add(listener);
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync(_stop.Token);
                        var session = new Session(client, isLive);
                        lock (_lock) _sessions.Add(session);
                        _ = Task.Run(() => Serve(session));
                        _ = Task.Run(() => session.WriteLoop());
                    }
                }
                catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private async Task Serve(Session session)
        {
            try
            {
                while (true)
                {
                    var envelope = await ProtoWire.ReadAsync(session.Stream, _stop.Token);
                    if (envelope == null) break;

                    var clientMsgId = envelope.HasClientMsgId ? envelope.ClientMsgId : null;
                    var message = ProtoWire.Unpack(envelope);
                    lock (_lock)
                    {
                        var response = message == null
                            ? Error(0, "UNSUPPORTED_MESSAGE", $"Unknown payload type {envelope.PayloadType}")
                            : Handle(session, message);
                        if (response != null) session.Send(response, clientMsgId);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or InvalidProtocolBufferException)
            {
            }
            finally
            {
                lock (_lock) _sessions.Remove(session);
                session.Close();
            }
        }

        private IMessage Handle(Session session, IMessage message)
        {
            switch (message)
            {
                case ProtoOAApplicationAuthReq request:
                    // Any non-empty client id and secret pass in this stub. The real server checks
                    // them against a registered application and refuses unknown credentials.
                    if (string.IsNullOrEmpty(request.ClientId) || string.IsNullOrEmpty(request.ClientSecret))
                        return Error(0, "CH_CLIENT_AUTH_FAILURE", "Client id and secret are required");
                    session.IsApplicationAuthorized = true;
                    return new ProtoOAApplicationAuthRes();

                case ProtoOAAuthCodeReq request:
                    var owner = _users.FirstOrDefault(user => !string.IsNullOrEmpty(request.Code) && user.AuthCode == request.Code);
                    if (owner == null) return Error(0, "ACCESS_DENIED", "Unknown authorization code");
                    return new ProtoOAAuthCodeRes { AccessToken = owner.AccessToken, RefreshToken = owner.RefreshToken, ExpiresIn = TokenLifetimeSeconds };
            }

            if (!session.IsApplicationAuthorized) return Error(0, "CH_CLIENT_NOT_AUTHENTICATED", "Authorize the application first");

            switch (message)
            {
                case ProtoOAGetCtidProfileByTokenReq request:
                    return UserByToken(request.AccessToken) is { } user
                        ? new ProtoOAGetCtidProfileByTokenRes { Profile = new ProtoOACtidProfile { UserId = user.UserId } }
                        : Error(0, "CH_ACCESS_TOKEN_INVALID", "Invalid access token");

                case ProtoOAGetAccountListByAccessTokenReq request:
                    if (UserByToken(request.AccessToken) is not { } tokenUser) return Error(0, "CH_ACCESS_TOKEN_INVALID", "Invalid access token");
                    var list = new ProtoOAGetAccountListByAccessTokenRes { AccessToken = request.AccessToken };
                    list.CtidTraderAccount.AddRange(tokenUser.Accounts.Select(account => new ProtoOACtidTraderAccount
                    {
                        CtidTraderAccountId = account.Id, IsLive = account.IsLive, TraderLogin = account.Login
                    }));
                    return list;

                case ProtoOARefreshTokenReq request:
                    return RefreshToken(request.RefreshToken);

                case ProtoOAAccountAuthReq request:
                    if (!_accounts.TryGetValue(request.CtidTraderAccountId, out var authAccount) || authAccount.IsLive != session.IsLive)
                        return Error(request.CtidTraderAccountId, "CH_CTID_TRADER_ACCOUNT_NOT_FOUND", "No such account on this server");
                    if (authAccount.Owner.AccessToken != request.AccessToken)
                        return Error(request.CtidTraderAccountId, "CH_ACCESS_TOKEN_INVALID", "Invalid access token");
                    session.Accounts.Add(authAccount.Id);
                    return new ProtoOAAccountAuthRes { CtidTraderAccountId = authAccount.Id };
            }

            var accountField = message.Descriptor.FindFieldByName("ctidTraderAccountId");
            var accountId = accountField == null ? 0 : (long)accountField.Accessor.GetValue(message);
            if (!session.Accounts.Contains(accountId) || !_accounts.TryGetValue(accountId, out var account))
                return Error(accountId, "ACCOUNT_NOT_AUTHORIZED", $"Trading account {accountId} is not authorized on this connection");

            switch (message)
            {
                case ProtoOATraderReq:
                    return new ProtoOATraderRes { CtidTraderAccountId = account.Id, Trader = ToTrader(account) };

                case ProtoOAAssetListReq:
                    var assets = new ProtoOAAssetListRes { CtidTraderAccountId = account.Id };
                    assets.Asset.AddRange(_assets);
                    return assets;

                case ProtoOASymbolsListReq:
                    var symbols = new ProtoOASymbolsListRes { CtidTraderAccountId = account.Id };
                    symbols.Symbol.AddRange(account.Symbols.Select(symbol => symbol.ToLight()));
                    return symbols;

                case ProtoOASymbolByIdReq request:
                    var byId = new ProtoOASymbolByIdRes { CtidTraderAccountId = account.Id };
                    byId.Symbol.AddRange(request.SymbolId.Select(account.FindSymbol).Where(symbol => symbol != null).Select(symbol => symbol.ToData()));
                    return byId;

                case ProtoOASymbolsForConversionReq request:
                    var conversion = new ProtoOASymbolsForConversionRes { CtidTraderAccountId = account.Id };
                    conversion.Symbol.AddRange(ConversionChain(account, request.FirstAssetId, request.LastAssetId).Select(symbol => symbol.ToLight()));
                    return conversion;

                case ProtoOAReconcileReq:
                    var reconcile = new ProtoOAReconcileRes { CtidTraderAccountId = account.Id };
                    reconcile.Position.AddRange(account.Positions.Values);
                    reconcile.Order.AddRange(account.Orders.Values);
                    return reconcile;

                // Spot events are not sent: nothing in the app reads them.
                case ProtoOASubscribeSpotsReq:
                    return new ProtoOASubscribeSpotsRes { CtidTraderAccountId = account.Id };

                case ProtoOAUnsubscribeSpotsReq:
                    return new ProtoOAUnsubscribeSpotsRes { CtidTraderAccountId = account.Id };

                case ProtoOADealListReq request:
                    var deals = new ProtoOADealListRes { CtidTraderAccountId = account.Id };
                    deals.Deal.AddRange(account.Deals.Where(deal => deal.ExecutionTimestamp >= request.FromTimestamp && deal.ExecutionTimestamp <= request.ToTimestamp));
                    return deals;

                case ProtoOACashFlowHistoryListReq request:
                    var cashFlow = new ProtoOACashFlowHistoryListRes { CtidTraderAccountId = account.Id };
                    cashFlow.DepositWithdraw.AddRange(account.CashFlow.Where(item => item.ChangeBalanceTimestamp >= request.FromTimestamp && item.ChangeBalanceTimestamp <= request.ToTimestamp));
                    return cashFlow;

                case ProtoOANewOrderReq request:
                    return Trade(account, request.CtidTraderAccountId, 0, 0, () => NewOrder(account, request, out _));

                case ProtoOAAmendOrderReq request:
                    return Trade(account, request.CtidTraderAccountId, request.OrderId, 0, () => AmendOrder(account, request));

                case ProtoOACancelOrderReq request:
                    return Trade(account, request.CtidTraderAccountId, request.OrderId, 0, () => CancelOrder(account, request.OrderId));

                case ProtoOAAmendPositionSLTPReq request:
                    return Trade(account, request.CtidTraderAccountId, 0, request.PositionId, () => AmendPosition(account, request));

                case ProtoOAClosePositionReq request:
                    return Trade(account, request.CtidTraderAccountId, 0, request.PositionId, () => ClosePosition(account, request.PositionId, request.Volume));

                default:
                    return Error(accountId, "UNSUPPORTED_MESSAGE", $"{message.Descriptor.Name} is not handled");
            }
        }

        /// <summary>Runs a trading request; its outcome travels as events, a refusal as an order error event.</summary>
        private IMessage Trade(AccountState account, long accountId, long orderId, long positionId, Func<(string Code, string Description)?> action)
        {
            if (action() is { } error)
                Push(account, new ProtoOAOrderErrorEvent
                {
                    CtidTraderAccountId = accountId, ErrorCode = error.Code, Description = error.Description, OrderId = orderId, PositionId = positionId
                });
            return null;
        }

        private IMessage RefreshToken(string refreshToken)
        {
            var user = _users.FirstOrDefault(item => !string.IsNullOrEmpty(refreshToken) && item.RefreshToken == refreshToken);
            if (user == null) return Error(0, "ACCESS_DENIED", "Invalid refresh token");

            user.AccessToken = Guid.NewGuid().ToString("N");
            user.RefreshToken = Guid.NewGuid().ToString("N");

            // Accounts authorized with the old token lose their authorization, as on the real server.
            var ids = user.Accounts.Select(account => account.Id).ToArray();
            foreach (var session in _sessions.Where(session => session.Accounts.Overlaps(ids)))
            {
                var invalidated = new ProtoOAAccountsTokenInvalidatedEvent { Reason = "Access token refreshed" };
                invalidated.CtidTraderAccountIds.AddRange(ids.Where(session.Accounts.Contains));
                session.Accounts.ExceptWith(ids);
                session.Send(invalidated);
            }

            return new ProtoOARefreshTokenRes
            {
                AccessToken = user.AccessToken, RefreshToken = user.RefreshToken, ExpiresIn = TokenLifetimeSeconds
            };
        }

        private UserState UserByToken(string accessToken) =>
            _users.FirstOrDefault(user => !string.IsNullOrEmpty(accessToken) && user.AccessToken == accessToken);

        private ProtoOATrader ToTrader(AccountState account) => new()
        {
            CtidTraderAccountId = account.Id,
            Balance = account.Balance,
            Equity = account.Balance + account.Positions.Values.Sum(position => Profit(account, position, position.TradeData.Volume, CurrentClosePrice(account, position))),
            DepositAssetId = account.DepositAssetId,
            LeverageInCents = account.Leverage * 100L,
            MaxLeverage = account.Leverage,
            TraderLogin = account.Login,
            AccountType = account.IsNetted ? ProtoOAAccountType.Netted : ProtoOAAccountType.Hedged,
            BrokerName = account.BrokerName ?? string.Empty,
            RegistrationTimestamp = account.RegistrationTimestamp
        };

        /// <summary>Symbols that convert firstAssetId into lastAssetId: one direct symbol, or two through a common asset.</summary>
        private static List<SymbolState> ConversionChain(AccountState account, long firstAssetId, long lastAssetId)
        {
            bool Joins(SymbolState symbol, long a, long b) =>
                symbol.BaseAssetId == a && symbol.QuoteAssetId == b || symbol.BaseAssetId == b && symbol.QuoteAssetId == a;

            if (firstAssetId == lastAssetId) return new List<SymbolState>();
            if (account.Symbols.FirstOrDefault(symbol => Joins(symbol, firstAssetId, lastAssetId)) is { } direct) return new List<SymbolState> { direct };

            foreach (var first in account.Symbols.Where(symbol => symbol.BaseAssetId == firstAssetId || symbol.QuoteAssetId == firstAssetId))
            {
                var middle = first.BaseAssetId == firstAssetId ? first.QuoteAssetId : first.BaseAssetId;
                if (account.Symbols.FirstOrDefault(symbol => Joins(symbol, middle, lastAssetId)) is { } second) return new List<SymbolState> { first, second };
            }

            return new List<SymbolState>();
        }

        private static ProtoOAErrorRes Error(long accountId, string code, string description) =>
            new() { CtidTraderAccountId = accountId, ErrorCode = code, Description = description };

        /// <summary>Sends to every connection on which the account is authorized.</summary>
        private void Push(AccountState account, IMessage message)
        {
            foreach (var session in _sessions.Where(session => session.Accounts.Contains(account.Id))) session.Send(message);
        }

        private sealed class Session
        {
            private readonly Channel<ProtoMessage> _outgoing = Channel.CreateUnbounded<ProtoMessage>(new UnboundedChannelOptions { SingleReader = true });

            public Session(TcpClient client, bool isLive)
            {
                Client = client;
                Client.NoDelay = true;
                Stream = client.GetStream();
                IsLive = isLive;
            }

            public TcpClient Client { get; }

            public Stream Stream { get; }

            public bool IsLive { get; }

            public bool IsApplicationAuthorized { get; set; }

            public HashSet<long> Accounts { get; } = new();

            /// <summary>Serializes at once, so later changes of the message are not sent.</summary>
            public void Send(IMessage message, string clientMsgId = null) =>
                _outgoing.Writer.TryWrite(ProtoWire.Pack(message, ProtoWire.GetPayloadType(message), clientMsgId));

            public void Close()
            {
                _outgoing.Writer.TryComplete();
                Client.Dispose();
            }

            public async Task WriteLoop()
            {
                try
                {
                    await foreach (var envelope in _outgoing.Reader.ReadAllAsync()) await ProtoWire.WriteAsync(Stream, envelope);
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                {
                    Client.Dispose();
                }
            }
        }
    }
}
