/*
 * Stand-in for the Open API service library's trading accounts service. It authorizes accounts on
 * the connection of their kind (live or demo), loads trader, assets, symbols, orders and positions
 * from the broker server stand-in, and keeps each tracked account's orders and positions current
 * from the execution events of its connection.
 */
using System.Collections.Concurrent;
using Google.Protobuf;
using OpenAPI.Models;
using OpenAPI.Net;

namespace OpenAPI
{
    public class TradingAccountsService : ITradingAccountsService
    {
        private readonly IOpenApiService _apiService;
        private readonly ConcurrentDictionary<long, Account> _accounts = new();
        private readonly object _sync = new();
        private readonly List<IDisposable> _subscriptions = new();
        private IObservable<IMessage> _liveSource;
        private IObservable<IMessage> _demoSource;

        public TradingAccountsService(IOpenApiService apiService)
        {
            _apiService = apiService;
        }

        public event Action<Account> AccountOrdersUpdated;

        public void OnConnected() => EnsureSubscribed();

        public void OnDisconnected()
        {
            lock (_sync)
            {
                _subscriptions.ForEach(subscription => subscription.Dispose());
                _subscriptions.Clear();
                _liveSource = _demoSource = null;
                foreach (var account in _accounts.Values) account.IsAuthorized = account.IsSubscribedToSpots = false;
            }
        }

        public async Task<IEnumerable<Account>> GetAccounts(string accessToken, bool reloadSymbols = true, bool reconcile = true,
            long[] accountIds = null, IProgress<double> progress = null)
        {
            EnsureSubscribed();

            var list = await _apiService.SendRequest<ProtoOAGetAccountListByAccessTokenRes>(
                new ProtoOAGetAccountListByAccessTokenReq { AccessToken = accessToken ?? string.Empty }, true);
            var selected = list.CtidTraderAccount
                .Where(item => accountIds == null || accountIds.Contains(item.CtidTraderAccountId)).ToArray();

            var result = new List<Account>();
            for (var index = 0; index < selected.Length; index++)
            {
                var account = _accounts.GetOrAdd(selected[index].CtidTraderAccountId, id => new Account { Id = id });
                account.IsLive = selected[index].IsLive;
                account.AccessToken = accessToken;
                account.IsAuthorized = false;

                try
                {
                    await Load(account, reloadSymbols, reconcile);
                    result.Add(account);
                }
                catch (InvalidOperationException)
                {
                    // An account the server refuses is left out of the result.
                }

                progress?.Report((index + 1) * 100d / selected.Length);
            }

            if (selected.Length == 0) progress?.Report(100);
            return result;
        }

        public async Task<Account> GetAccountModelById(long accountId, bool reloadSymbols = false, bool reconcile = false)
        {
            if (!_accounts.TryGetValue(accountId, out var account))
                throw new InvalidOperationException($"Account {accountId} was never authorized");

            EnsureSubscribed();
            await Load(account, reloadSymbols, reconcile);
            return account;
        }

        public async Task<bool> SubscribeToSpot()
        {
            var result = true;
            foreach (var account in _accounts.Values.Where(account => account.IsAuthorized && !account.IsSubscribedToSpots))
            {
                var request = new ProtoOASubscribeSpotsReq { CtidTraderAccountId = account.Id };
                result &= await TrySpotRequest<ProtoOASubscribeSpotsRes>(account, request, true);
            }

            return result;
        }

        public async Task<bool> UnsubscribeFromSpot()
        {
            var result = true;
            foreach (var account in _accounts.Values.Where(account => account.IsSubscribedToSpots))
            {
                result &= await UnsubscribeFromSpot(account.Id);
            }

            return result;
        }

        public async Task<bool> UnsubscribeFromSpot(long accountId)
        {
            if (!_accounts.TryGetValue(accountId, out var account) || !account.IsSubscribedToSpots) return true;

            var request = new ProtoOAUnsubscribeSpotsReq { CtidTraderAccountId = account.Id };
            return await TrySpotRequest<ProtoOAUnsubscribeSpotsRes>(account, request, false);
        }

        private async Task<bool> TrySpotRequest<TResponse>(Account account, IMessage request, bool subscribed) where TResponse : class, IMessage
        {
            try
            {
                await _apiService.SendRequest<TResponse>(request, account.IsLive);
                account.IsSubscribedToSpots = subscribed;
                return true;
            }
            catch (Exception exception) when (exception is InvalidOperationException or OperationCanceledException)
            {
                return false;
            }
        }

        private async Task Load(Account account, bool reloadSymbols, bool reconcile)
        {
            if (!account.IsAuthorized)
            {
                await Request<ProtoOAAccountAuthRes>(account, new ProtoOAAccountAuthReq { CtidTraderAccountId = account.Id, AccessToken = account.AccessToken ?? string.Empty });
                account.IsAuthorized = true;
            }

            var trader = (await Request<ProtoOATraderRes>(account, new ProtoOATraderReq { CtidTraderAccountId = account.Id })).Trader;
            account.Trader = trader;
            account.Balance = trader.Balance / 100m;
            account.Equity = trader.HasEquity ? trader.Equity / 100m : account.Balance;
            account.RegistrationTime = DateTimeOffset.FromUnixTimeMilliseconds(trader.RegistrationTimestamp);

            if (reloadSymbols || account.Symbols.Count == 0) await LoadSymbols(account);
            account.DepositAsset = account.Assets.FirstOrDefault(asset => asset.AssetId == trader.DepositAssetId);

            if (reconcile || !account.IsReconciled)
            {
                var state = await Request<ProtoOAReconcileRes>(account, new ProtoOAReconcileReq { CtidTraderAccountId = account.Id });
                account.Reconcile(state.Order, state.Position);
            }
        }

        private async Task LoadSymbols(Account account)
        {
            var assets = (await Request<ProtoOAAssetListRes>(account, new ProtoOAAssetListReq { CtidTraderAccountId = account.Id })).Asset.ToArray();
            var lightSymbols = (await Request<ProtoOASymbolsListRes>(account, new ProtoOASymbolsListReq { CtidTraderAccountId = account.Id })).Symbol;

            var byIdRequest = new ProtoOASymbolByIdReq { CtidTraderAccountId = account.Id };
            byIdRequest.SymbolId.AddRange(lightSymbols.Select(symbol => symbol.SymbolId));
            var details = (await Request<ProtoOASymbolByIdRes>(account, byIdRequest)).Symbol.ToDictionary(symbol => symbol.SymbolId);

            var symbols = new List<Symbol>();
            foreach (var light in lightSymbols.Where(light => details.ContainsKey(light.SymbolId)))
            {
                var conversion = (await Request<ProtoOASymbolsForConversionRes>(account, new ProtoOASymbolsForConversionReq
                {
                    CtidTraderAccountId = account.Id,
                    FirstAssetId = light.QuoteAssetId,
                    LastAssetId = account.Trader.DepositAssetId
                })).Symbol;

                symbols.Add(new Symbol
                {
                    Name = light.SymbolName,
                    Data = details[light.SymbolId],
                    BaseAsset = assets.First(asset => asset.AssetId == light.BaseAssetId),
                    QuoteAsset = assets.First(asset => asset.AssetId == light.QuoteAssetId),
                    ConversionSymbols = conversion.Select(item => new ConversionSymbol { Id = item.SymbolId, Name = item.SymbolName }).ToArray()
                });
            }

            account.Assets = assets;
            account.Symbols = symbols;
        }

        private Task<TResponse> Request<TResponse>(Account account, IMessage request) where TResponse : class, IMessage =>
            _apiService.SendRequest<TResponse>(request, account.IsLive);

        /// <summary>Subscribes to the current connections once; a new connection needs every account authorized again.</summary>
        private void EnsureSubscribed()
        {
            if (!_apiService.IsConnected) return;

            lock (_sync)
            {
                var live = _apiService.LiveObservable;
                var demo = _apiService.DemoObservable;
                if (ReferenceEquals(live, _liveSource) && ReferenceEquals(demo, _demoSource)) return;

                _subscriptions.ForEach(subscription => subscription.Dispose());
                _subscriptions.Clear();
                _subscriptions.Add(live.Subscribe(OnMessage, _ => { }));
                _subscriptions.Add(demo.Subscribe(OnMessage, _ => { }));
                _liveSource = live;
                _demoSource = demo;
                foreach (var account in _accounts.Values) account.IsAuthorized = account.IsSubscribedToSpots = false;
            }
        }

        private void OnMessage(IMessage message)
        {
            if (message is ProtoOAAccountsTokenInvalidatedEvent invalidated)
            {
                foreach (var id in invalidated.CtidTraderAccountIds)
                    if (_accounts.TryGetValue(id, out var invalid)) invalid.IsAuthorized = invalid.IsSubscribedToSpots = false;
                return;
            }

            if (message is not ProtoOAExecutionEvent executionEvent || !_accounts.TryGetValue(executionEvent.CtidTraderAccountId, out var account)) return;

            account.Apply(executionEvent);
            AccountOrdersUpdated?.Invoke(account);
        }
    }
}
