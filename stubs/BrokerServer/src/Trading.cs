/*
 * Part of the stand-in for the broker platform's Open API server: orders, positions, deals and
 * the execution events they cause. Market orders fill at the symbol's price (buy at ask, sell at
 * bid); pending orders and stop loss / take profit levels trigger when a price changes. The public
 * methods at the top are what the console commands and tests call; volumes there are in lots.
 */
using System.Text;
using OpenAPI.Net;

namespace BrokerServer
{
    public sealed partial class Server
    {
        // ---- public operations (console commands and in-process tests) ----

        /// <summary>Opens (or on a netted account adds to / reduces) a position at market; returns its position id.</summary>
        public long OpenMarket(long accountId, string symbolName, ProtoOATradeSide side, double lots, string label = null)
        {
            lock (_lock)
            {
                var account = GetAccount(accountId);
                var symbol = GetSymbol(account, symbolName);
                var request = new ProtoOANewOrderReq
                {
                    CtidTraderAccountId = accountId, SymbolId = symbol.Id, OrderType = ProtoOAOrderType.Market, TradeSide = side, Volume = ToVolume(symbol, lots)
                };
                if (label != null) request.Label = label;
                ThrowOnError(NewOrder(account, request, out var order));
                return order.PositionId;
            }
        }

        /// <summary>Places a Limit, Stop or StopLimit order at price; returns its order id.</summary>
        public long PlacePending(long accountId, string symbolName, ProtoOAOrderType type, ProtoOATradeSide side, double lots, double price,
            double? stopLoss = null, double? takeProfit = null, string label = null)
        {
            lock (_lock)
            {
                var account = GetAccount(accountId);
                var symbol = GetSymbol(account, symbolName);
                var request = new ProtoOANewOrderReq
                {
                    CtidTraderAccountId = accountId, SymbolId = symbol.Id, OrderType = type, TradeSide = side, Volume = ToVolume(symbol, lots)
                };
                if (type == ProtoOAOrderType.Limit) request.LimitPrice = price;
                else request.StopPrice = price;
                if (type == ProtoOAOrderType.StopLimit) request.SlippageInPoints = 10;
                if (stopLoss.HasValue) request.StopLoss = stopLoss.Value;
                if (takeProfit.HasValue) request.TakeProfit = takeProfit.Value;
                if (label != null) request.Label = label;
                ThrowOnError(NewOrder(account, request, out var order));
                return order.OrderId;
            }
        }

        /// <summary>Changes a pending order's price and optionally its volume and stops (others stay as they are).</summary>
        public void AmendPending(long accountId, long orderId, double price, double? lots = null, double? stopLoss = null, double? takeProfit = null)
        {
            lock (_lock)
            {
                var account = GetAccount(accountId);
                if (!account.Orders.TryGetValue(orderId, out var order)) throw new InvalidOperationException($"No pending order {orderId} on account {accountId}");

                var symbol = account.FindSymbol(order.TradeData.SymbolId);
                var request = new ProtoOAAmendOrderReq
                {
                    CtidTraderAccountId = accountId,
                    OrderId = orderId,
                    Volume = lots.HasValue ? ToVolume(symbol, lots.Value) : order.TradeData.Volume,
                    TrailingStopLoss = order.TrailingStopLoss,
                    GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss
                };
                if (order.OrderType == ProtoOAOrderType.Limit) request.LimitPrice = price;
                else request.StopPrice = price;
                if ((stopLoss ?? StopLossOf(order)) is { } sl) request.StopLoss = sl;
                if ((takeProfit ?? TakeProfitOf(order)) is { } tp) request.TakeProfit = tp;
                if (order.HasExpirationTimestamp) request.ExpirationTimestamp = order.ExpirationTimestamp;
                if (order.HasSlippageInPoints) request.SlippageInPoints = (int)order.SlippageInPoints;
                ThrowOnError(AmendOrder(account, request));
            }
        }

        public void CancelPending(long accountId, long orderId)
        {
            lock (_lock) ThrowOnError(CancelOrder(GetAccount(accountId), orderId));
        }

        /// <summary>Sets (value) or removes (null) a position's stop loss and take profit.</summary>
        public void SetStopLossTakeProfit(long accountId, long positionId, double? stopLoss, double? takeProfit)
        {
            lock (_lock)
            {
                var request = new ProtoOAAmendPositionSLTPReq { CtidTraderAccountId = accountId, PositionId = positionId };
                if (stopLoss.HasValue) request.StopLoss = stopLoss.Value;
                if (takeProfit.HasValue) request.TakeProfit = takeProfit.Value;
                ThrowOnError(AmendPosition(GetAccount(accountId), request));
            }
        }

        /// <summary>Closes a position fully (lots null) or partially.</summary>
        public void ClosePosition(long accountId, long positionId, double? lots = null)
        {
            lock (_lock)
            {
                var account = GetAccount(accountId);
                if (!account.Positions.TryGetValue(positionId, out var position)) throw new InvalidOperationException($"No position {positionId} on account {accountId}");

                var volume = lots.HasValue ? ToVolume(account.FindSymbol(position.TradeData.SymbolId), lots.Value) : position.TradeData.Volume;
                ThrowOnError(ClosePosition(account, positionId, volume));
            }
        }

        /// <summary>Sets a symbol's price on every account, then triggers pending orders and stops.</summary>
        public void SetPrice(string symbolName, double bid, double ask)
        {
            lock (_lock)
            {
                var symbol = _symbols.FirstOrDefault(item => string.Equals(item.Name, symbolName, StringComparison.OrdinalIgnoreCase))
                             ?? throw new InvalidOperationException($"Unknown symbol {symbolName}");
                if (bid <= 0 || ask < bid) throw new InvalidOperationException("The ask must be at least the bid, both above 0");

                symbol.Bid = bid;
                symbol.Ask = ask;
                foreach (var account in _accounts.Values.Where(account => account.Symbols.Contains(symbol)))
                {
                    foreach (var order in account.Orders.Values.Where(order => order.TradeData.SymbolId == symbol.Id).ToList())
                        TryTrigger(account, symbol, order);
                    foreach (var position in account.Positions.Values.Where(position => position.TradeData.SymbolId == symbol.Id).ToList())
                        TryStops(account, symbol, position);
                }
            }
        }

        public IReadOnlyList<ProtoOAPosition> GetPositions(long accountId)
        {
            lock (_lock) return GetAccount(accountId).Positions.Values.Select(position => position.Clone()).ToList();
        }

        public IReadOnlyList<ProtoOAOrder> GetOrders(long accountId)
        {
            lock (_lock) return GetAccount(accountId).Orders.Values.Select(order => order.Clone()).ToList();
        }

        /// <summary>Text of an account's balance, positions and pending orders; all accounts when accountId is null.</summary>
        public string Describe(long? accountId = null)
        {
            lock (_lock)
            {
                var text = new StringBuilder();
                foreach (var account in _accounts.Values.Where(account => accountId == null || account.Id == accountId))
                {
                    var trader = ToTrader(account);
                    text.AppendLine($"account {account.Id} ({(account.IsLive ? "live" : "demo")}, {(account.IsNetted ? "netted" : "hedged")}, user {account.Owner.UserId}) " +
                                    $"balance {trader.Balance / 100m} equity {trader.Equity / 100m}");
                    foreach (var position in account.Positions.Values)
                    {
                        var symbol = account.FindSymbol(position.TradeData.SymbolId);
                        text.AppendLine($"  position {position.PositionId} {symbol.Name} {position.TradeData.TradeSide} {ToLots(symbol, position.TradeData.Volume)} lots " +
                                        $"at {position.Price} sl {(position.HasStopLoss ? position.StopLoss : "-")} tp {(position.HasTakeProfit ? position.TakeProfit : "-")} label '{position.TradeData.Label}'");
                    }

                    foreach (var order in account.Orders.Values)
                    {
                        var symbol = account.FindSymbol(order.TradeData.SymbolId);
                        text.AppendLine($"  order {order.OrderId} {order.OrderType} {symbol.Name} {order.TradeData.TradeSide} {ToLots(symbol, order.TradeData.Volume)} lots " +
                                        $"at {(order.OrderType == ProtoOAOrderType.Limit ? order.LimitPrice : order.StopPrice)} sl {StopLossOf(order)?.ToString() ?? "-"} " +
                                        $"tp {TakeProfitOf(order)?.ToString() ?? "-"} position {order.PositionId} label '{order.TradeData.Label}'");
                    }
                }

                if (accountId == null)
                    foreach (var symbol in _symbols) text.AppendLine($"symbol {symbol.Id} {symbol.Name} bid {symbol.Bid} ask {symbol.Ask}");
                return text.ToString();
            }
        }

        // ---- trading core (called under _lock); a returned error means nothing changed ----

        private (string Code, string Description)? NewOrder(AccountState account, ProtoOANewOrderReq request, out ProtoOAOrder order)
        {
            order = null;
            var symbol = account.FindSymbol(request.SymbolId);
            if (symbol == null) return ("SYMBOL_NOT_FOUND", $"Symbol {request.SymbolId} is not traded on account {account.Id}");
            if (VolumeError(symbol, request.Volume) is { } volumeError) return volumeError;
            if (!request.HasTradeSide) return ("INVALID_REQUEST", "A trade side is required");

            ProtoOAPosition target = null;
            if (request.HasPositionId && request.PositionId != 0)
            {
                if (!account.Positions.TryGetValue(request.PositionId, out target) || target.TradeData.SymbolId != symbol.Id)
                    return ("POSITION_NOT_FOUND", $"No position {request.PositionId} of {symbol.Name} on account {account.Id}");
            }
            else if (account.IsNetted)
            {
                target = account.Positions.Values.FirstOrDefault(position => position.TradeData.SymbolId == symbol.Id);
            }

            var isPending = request.OrderType is ProtoOAOrderType.Limit or ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit;
            if (!isPending && request.OrderType is not (ProtoOAOrderType.Market or ProtoOAOrderType.MarketRange))
                return ("INVALID_REQUEST", $"Order type {request.OrderType} cannot be placed");
            if (request.OrderType == ProtoOAOrderType.Limit && !request.HasLimitPrice || request.OrderType is ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit && !request.HasStopPrice)
                return ("INVALID_REQUEST", $"A {request.OrderType} order needs its price");
            if (isPending && request.HasExpirationTimestamp && request.ExpirationTimestamp <= Now())
                return ("INVALID_REQUEST", "The expiration time has passed");

            // Orders are placed and filled with no margin, free-balance or market-hours check,
            // unlike the real Open API server, which rejects orders the account cannot cover or
            // that arrive while the symbol's market is closed.
            var now = Now();
            // TimeInForce is only copied onto the order and nothing here reads it, and every fill
            // takes the whole volume at one price, whereas the real server applies the time in
            // force to the order.
            order = new ProtoOAOrder
            {
                OrderId = NextId(),
                OrderType = request.OrderType,
                OrderStatus = ProtoOAOrderStatus.OrderStatusAccepted,
                TradeData = new ProtoOATradeData
                {
                    SymbolId = symbol.Id, Volume = request.Volume, TradeSide = request.TradeSide, OpenTimestamp = now, GuaranteedStopLoss = request.GuaranteedStopLoss
                },
                PositionId = target?.PositionId ?? NextId(),
                UtcLastUpdateTimestamp = now,
                TimeInForce = request.TimeInForce,
                TrailingStopLoss = request.TrailingStopLoss
            };
            if (request.HasLabel) order.TradeData.Label = request.Label;
            if (request.HasComment) order.TradeData.Comment = request.Comment;
            if (request.HasLimitPrice) order.LimitPrice = request.LimitPrice;
            if (request.HasStopPrice) order.StopPrice = request.StopPrice;
            if (request.HasStopLoss) order.StopLoss = request.StopLoss;
            if (request.HasTakeProfit) order.TakeProfit = request.TakeProfit;
            if (request.HasRelativeStopLoss) order.RelativeStopLoss = request.RelativeStopLoss;
            if (request.HasRelativeTakeProfit) order.RelativeTakeProfit = request.RelativeTakeProfit;
            if (request.HasExpirationTimestamp) order.ExpirationTimestamp = request.ExpirationTimestamp;
            if (request.HasBaseSlippagePrice) order.BaseSlippagePrice = request.BaseSlippagePrice;
            if (request.HasSlippageInPoints) order.SlippageInPoints = request.SlippageInPoints;
            if (request.HasStopTriggerMethod) order.StopTriggerMethod = request.StopTriggerMethod;

            if (isPending)
            {
                account.Orders.Add(order.OrderId, order);
                Push(account, Event(account, ProtoOAExecutionType.OrderAccepted, order, Placeholder(order)));
                TryTrigger(account, symbol, order);
                return null;
            }

            // Market orders report only their fill: the app's engines drop a mirror pair on any event
            // that leaves its volume at zero, as an accepted market order would.
            var price = OpenPrice(symbol, request.TradeSide);
            if (request.OrderType == ProtoOAOrderType.MarketRange && request.HasBaseSlippagePrice &&
                Math.Abs(price - request.BaseSlippagePrice) > request.SlippageInPoints * symbol.Point + symbol.Point / 2)
            {
                order.OrderStatus = ProtoOAOrderStatus.OrderStatusRejected;
                var rejected = Event(account, ProtoOAExecutionType.OrderRejected, order, target ?? Placeholder(order));
                rejected.ErrorCode = "TRADING_BAD_PRICE";
                Push(account, rejected);
                return null;
            }

            Fill(account, symbol, order, price);
            return null;
        }

        private (string Code, string Description)? AmendOrder(AccountState account, ProtoOAAmendOrderReq request)
        {
            if (!account.Orders.TryGetValue(request.OrderId, out var order)) return ("ORDER_NOT_FOUND", $"No pending order {request.OrderId} on account {account.Id}");

            var symbol = account.FindSymbol(order.TradeData.SymbolId);
            if (request.HasVolume && VolumeError(symbol, request.Volume) is { } volumeError) return volumeError;
            if (request.HasExpirationTimestamp && request.ExpirationTimestamp <= Now()) return ("INVALID_REQUEST", "The expiration time has passed");

            if (request.HasVolume) order.TradeData.Volume = request.Volume;
            if (request.HasLimitPrice && order.OrderType == ProtoOAOrderType.Limit) order.LimitPrice = request.LimitPrice;
            if (request.HasStopPrice && order.OrderType != ProtoOAOrderType.Limit) order.StopPrice = request.StopPrice;
            order.ClearStopLoss();
            order.ClearRelativeStopLoss();
            order.ClearTakeProfit();
            order.ClearRelativeTakeProfit();
            order.ClearExpirationTimestamp();
            if (request.HasStopLoss) order.StopLoss = request.StopLoss;
            if (request.HasTakeProfit) order.TakeProfit = request.TakeProfit;
            if (request.HasExpirationTimestamp) order.ExpirationTimestamp = request.ExpirationTimestamp;
            if (request.HasSlippageInPoints) order.SlippageInPoints = request.SlippageInPoints;
            if (request.HasStopTriggerMethod) order.StopTriggerMethod = request.StopTriggerMethod;
            order.TrailingStopLoss = request.TrailingStopLoss;
            order.TradeData.GuaranteedStopLoss = request.GuaranteedStopLoss;
            order.UtcLastUpdateTimestamp = Now();

            Push(account, Event(account, ProtoOAExecutionType.OrderReplaced, order, Placeholder(order)));
            TryTrigger(account, symbol, order);
            return null;
        }

        private (string Code, string Description)? CancelOrder(AccountState account, long orderId)
        {
            if (!account.Orders.Remove(orderId, out var order)) return ("ORDER_NOT_FOUND", $"No pending order {orderId} on account {account.Id}");

            order.OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled;
            order.UtcLastUpdateTimestamp = Now();
            Push(account, Event(account, ProtoOAExecutionType.OrderCancelled, order, Placeholder(order)));
            return null;
        }

        /// <summary>
        /// Sets the position's stops as requested (an absent level is removed). The change is reported
        /// through the position's StopLossTakeProfit order: accepted when protection appears, replaced
        /// when it changes, cancelled when it goes.
        /// </summary>
        private (string Code, string Description)? AmendPosition(AccountState account, ProtoOAAmendPositionSLTPReq request)
        {
            if (!account.Positions.TryGetValue(request.PositionId, out var position)) return ("POSITION_NOT_FOUND", $"No position {request.PositionId} on account {account.Id}");

            var symbol = account.FindSymbol(position.TradeData.SymbolId);
            var isBuy = position.TradeData.TradeSide == ProtoOATradeSide.Buy;
            var price = ClosePrice(symbol, position.TradeData.TradeSide);
            if (request.HasStopLoss && (isBuy ? request.StopLoss >= price : request.StopLoss <= price))
                return ("TRADING_BAD_STOPS", $"Stop loss {request.StopLoss} is on the wrong side of the price {price}");
            if (request.HasTakeProfit && (isBuy ? request.TakeProfit <= price : request.TakeProfit >= price))
                return ("TRADING_BAD_STOPS", $"Take profit {request.TakeProfit} is on the wrong side of the price {price}");

            var hadProtection = position.HasStopLoss || position.HasTakeProfit;
            position.ClearStopLoss();
            position.ClearTakeProfit();
            if (request.HasStopLoss) position.StopLoss = request.StopLoss;
            if (request.HasTakeProfit) position.TakeProfit = request.TakeProfit;
            if (request.HasStopLossTriggerMethod) position.StopLossTriggerMethod = request.StopLossTriggerMethod;
            else position.ClearStopLossTriggerMethod();
            position.TrailingStopLoss = request.TrailingStopLoss;
            position.GuaranteedStopLoss = request.GuaranteedStopLoss;
            position.TradeData.GuaranteedStopLoss = request.GuaranteedStopLoss;
            position.UtcLastUpdateTimestamp = Now();
            var hasProtection = position.HasStopLoss || position.HasTakeProfit;

            if (!hadProtection && !hasProtection) return null;

            var order = SyncProtection(account, position);
            var type = !hadProtection ? ProtoOAExecutionType.OrderAccepted : hasProtection ? ProtoOAExecutionType.OrderReplaced : ProtoOAExecutionType.OrderCancelled;
            if (!hasProtection)
            {
                account.ProtectionOrders.Remove(position.PositionId);
                order.OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled;
            }

            Push(account, Event(account, type, order, position));
            return null;
        }

        private (string Code, string Description)? ClosePosition(AccountState account, long positionId, long volume)
        {
            if (!account.Positions.TryGetValue(positionId, out var position)) return ("POSITION_NOT_FOUND", $"No position {positionId} on account {account.Id}");
            if (volume <= 0 || volume > position.TradeData.Volume) return ("TRADING_BAD_VOLUME", $"Close volume {volume} is not within 1..{position.TradeData.Volume}");

            var order = new ProtoOAOrder
            {
                OrderId = NextId(),
                OrderType = ProtoOAOrderType.Market,
                OrderStatus = ProtoOAOrderStatus.OrderStatusAccepted,
                TradeData = position.TradeData.Clone(),
                PositionId = positionId,
                ClosingOrder = true,
                UtcLastUpdateTimestamp = Now()
            };
            order.TradeData.Volume = volume;
            Close(account, position, order, volume);
            return null;
        }

        /// <summary>Fills an opening order: new position, addition to the position, or (opposite side) reduction / reversal.</summary>
        private void Fill(AccountState account, SymbolState symbol, ProtoOAOrder order, double price)
        {
            var now = Now();
            var volume = order.TradeData.Volume;
            var side = order.TradeData.TradeSide;
            var deal = NewDeal(order, price, side, volume);

            if (!account.Positions.TryGetValue(order.PositionId, out var position))
            {
                position = new ProtoOAPosition
                {
                    PositionId = order.PositionId,
                    TradeData = order.TradeData.Clone(),
                    PositionStatus = ProtoOAPositionStatus.PositionStatusOpen,
                    Swap = 0,
                    Price = price,
                    GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss
                };
                position.TradeData.OpenTimestamp = now;
                account.Positions.Add(position.PositionId, position);
                ApplyOrderStops(account, symbol, order, position, price);
            }
            else if (position.TradeData.TradeSide == side)
            {
                var total = position.TradeData.Volume + volume;
                position.Price = symbol.Round((position.Price * position.TradeData.Volume + price * volume) / total);
                position.TradeData.Volume = total;
                ApplyOrderStops(account, symbol, order, position, price);
            }
            else
            {
                var closed = Math.Min(volume, position.TradeData.Volume);
                deal.ClosePositionDetail = Realize(account, position, closed, price);
                position.TradeData.Volume -= closed;
                if (volume > closed)
                {
                    position.TradeData.TradeSide = side;
                    position.TradeData.Volume = volume - closed;
                    position.Price = price;
                    position.ClearStopLoss();
                    position.ClearTakeProfit();
                    account.ProtectionOrders.Remove(position.PositionId);
                    ApplyOrderStops(account, symbol, order, position, price);
                }
                else if (position.TradeData.Volume == 0)
                {
                    CloseOut(account, position);
                }
            }

            position.MarginRate = price;
            position.UsedMargin = (ulong)Math.Round(position.TradeData.Volume / 100d * position.Price * QuoteToDeposit(account, symbol) / Math.Max(1, account.Leverage) * 100);
            position.UtcLastUpdateTimestamp = now;
            order.OrderStatus = ProtoOAOrderStatus.OrderStatusFilled;
            order.ExecutedVolume = volume;
            order.ExecutionPrice = price;
            order.UtcLastUpdateTimestamp = now;
            account.Orders.Remove(order.OrderId);
            account.Deals.Add(deal);
            Push(account, Event(account, ProtoOAExecutionType.OrderFilled, order, position, deal));
        }

        /// <summary>
        /// Fills a closing order (close request or stop hit) for volume of the position. The order keeps
        /// the position's trade data (side included); the deal carries the opposite side actually traded.
        /// </summary>
        private void Close(AccountState account, ProtoOAPosition position, ProtoOAOrder order, long volume)
        {
            var price = ClosePrice(account.FindSymbol(position.TradeData.SymbolId), position.TradeData.TradeSide);
            var deal = NewDeal(order, price, Opposite(position.TradeData.TradeSide), volume);
            deal.ClosePositionDetail = Realize(account, position, volume, price);

            position.TradeData.Volume -= volume;
            position.UtcLastUpdateTimestamp = Now();
            if (position.TradeData.Volume == 0) CloseOut(account, position);

            order.ClosingOrder = true;
            order.OrderStatus = ProtoOAOrderStatus.OrderStatusFilled;
            order.ExecutedVolume = volume;
            order.ExecutionPrice = price;
            order.UtcLastUpdateTimestamp = Now();
            account.Deals.Add(deal);
            Push(account, Event(account, ProtoOAExecutionType.OrderFilled, order, position, deal));
        }

        private void TryTrigger(AccountState account, SymbolState symbol, ProtoOAOrder order)
        {
            // An order past its expiration is removed only when a price change or an amendment
            // reaches this check, whereas the real Open API server expires a timed order at its
            // expiration time without waiting for a price change.
            if (order.HasExpirationTimestamp && order.ExpirationTimestamp <= Now())
            {
                account.Orders.Remove(order.OrderId);
                order.OrderStatus = ProtoOAOrderStatus.OrderStatusExpired;
                Push(account, Event(account, ProtoOAExecutionType.OrderExpired, order, Placeholder(order)));
                return;
            }

            var isBuy = order.TradeData.TradeSide == ProtoOATradeSide.Buy;
            var price = OpenPrice(symbol, order.TradeData.TradeSide);
            var triggered = order.OrderType == ProtoOAOrderType.Limit
                ? isBuy ? price <= order.LimitPrice : price >= order.LimitPrice
                : isBuy ? price >= order.StopPrice : price <= order.StopPrice;
            if (!triggered) return;

            // A stop-limit order fills only within its slippage of the stop price.
            if (order.OrderType == ProtoOAOrderType.StopLimit && Math.Abs(price - order.StopPrice) > order.SlippageInPoints * symbol.Point + symbol.Point / 2) return;

            Fill(account, symbol, order, price);
        }

        private void TryStops(AccountState account, SymbolState symbol, ProtoOAPosition position)
        {
            var isBuy = position.TradeData.TradeSide == ProtoOATradeSide.Buy;
            // Stops are checked against the close-side price whatever StopLossTriggerMethod the
            // position holds, and a trailing stop loss never moves; the real Open API server
            // applies the chosen trigger method and trails the stop as the price improves.
            var price = ClosePrice(symbol, position.TradeData.TradeSide);
            var stopHit = position.HasStopLoss && (isBuy ? price <= position.StopLoss : price >= position.StopLoss);
            var profitHit = position.HasTakeProfit && (isBuy ? price >= position.TakeProfit : price <= position.TakeProfit);
            if (!stopHit && !profitHit) return;

            Close(account, position, SyncProtection(account, position), position.TradeData.Volume);
        }

        /// <summary>Puts the order's stops (absolute, or relative in 1/100000 of price) on the position.</summary>
        private void ApplyOrderStops(AccountState account, SymbolState symbol, ProtoOAOrder order, ProtoOAPosition position, double price)
        {
            var sign = position.TradeData.TradeSide == ProtoOATradeSide.Buy ? 1 : -1;
            if (order.HasStopLoss) position.StopLoss = order.StopLoss;
            else if (order.HasRelativeStopLoss) position.StopLoss = symbol.Round(price - sign * order.RelativeStopLoss / 100_000d);
            if (order.HasTakeProfit) position.TakeProfit = order.TakeProfit;
            else if (order.HasRelativeTakeProfit) position.TakeProfit = symbol.Round(price + sign * order.RelativeTakeProfit / 100_000d);
            if (order.HasStopTriggerMethod) position.StopLossTriggerMethod = order.StopTriggerMethod;
            if (order.TrailingStopLoss) position.TrailingStopLoss = true;

            if (position.HasStopLoss || position.HasTakeProfit) SyncProtection(account, position);
        }

        /// <summary>The position's StopLossTakeProfit order, created when missing, with the position's current levels.</summary>
        private ProtoOAOrder SyncProtection(AccountState account, ProtoOAPosition position)
        {
            if (!account.ProtectionOrders.TryGetValue(position.PositionId, out var order))
            {
                order = new ProtoOAOrder
                {
                    OrderId = NextId(),
                    OrderType = ProtoOAOrderType.StopLossTakeProfit,
                    OrderStatus = ProtoOAOrderStatus.OrderStatusAccepted,
                    PositionId = position.PositionId
                };
                account.ProtectionOrders.Add(position.PositionId, order);
            }

            order.TradeData = position.TradeData.Clone();
            order.ClearStopLoss();
            order.ClearTakeProfit();
            if (position.HasStopLoss) order.StopLoss = position.StopLoss;
            if (position.HasTakeProfit) order.TakeProfit = position.TakeProfit;
            order.TrailingStopLoss = position.TrailingStopLoss;
            if (position.HasStopLossTriggerMethod) order.StopTriggerMethod = position.StopLossTriggerMethod;
            else order.ClearStopTriggerMethod();
            order.UtcLastUpdateTimestamp = Now();
            return order;
        }

        private ProtoOAClosePositionDetail Realize(AccountState account, ProtoOAPosition position, long volume, double price)
        {
            var symbol = account.FindSymbol(position.TradeData.SymbolId);
            var profit = Profit(account, position, volume, price);
            account.Balance += profit;
            // Swap is always 0 because nothing here accrues swap over time, unlike the real
            // server, which charges swap on positions held past rollover.
            return new ProtoOAClosePositionDetail
            {
                GrossProfit = profit,
                Swap = 0,
                Balance = account.Balance,
                QuoteToDepositConversionRate = QuoteToDeposit(account, symbol),
                ClosedVolume = volume
            };
        }

        private static void CloseOut(AccountState account, ProtoOAPosition position)
        {
            position.PositionStatus = ProtoOAPositionStatus.PositionStatusClosed;
            account.Positions.Remove(position.PositionId);
            account.ProtectionOrders.Remove(position.PositionId);
        }

        /// <summary>Profit in cents of the deposit currency of closing volume (1/100 units) at price.</summary>
        private long Profit(AccountState account, ProtoOAPosition position, long volume, double price)
        {
            var symbol = account.FindSymbol(position.TradeData.SymbolId);
            var sign = position.TradeData.TradeSide == ProtoOATradeSide.Buy ? 1 : -1;
            return (long)Math.Round((price - position.Price) * sign * volume / 100d * QuoteToDeposit(account, symbol) * 100);
        }

        private double QuoteToDeposit(AccountState account, SymbolState symbol)
        {
            if (symbol.QuoteAssetId == account.DepositAssetId) return 1;
            if (_symbols.FirstOrDefault(item => item.BaseAssetId == symbol.QuoteAssetId && item.QuoteAssetId == account.DepositAssetId) is { } direct)
                return (direct.Bid + direct.Ask) / 2;
            if (_symbols.FirstOrDefault(item => item.BaseAssetId == account.DepositAssetId && item.QuoteAssetId == symbol.QuoteAssetId) is { } inverse)
                return 2 / (inverse.Bid + inverse.Ask);
            // With no symbol that links the quote and deposit assets in one step, the rate falls
            // back to 1, whereas the real server converts through a chain of symbols.
            return 1;
        }

        private double CurrentClosePrice(AccountState account, ProtoOAPosition position) =>
            ClosePrice(account.FindSymbol(position.TradeData.SymbolId), position.TradeData.TradeSide);

        /// <summary>
        /// Every deal carries zero commission and a base-to-USD rate of 1 whatever the symbol,
        /// unlike the real server, which reports the broker's commission and the actual conversion
        /// rate.
        /// </summary>
        private ProtoOADeal NewDeal(ProtoOAOrder order, double price, ProtoOATradeSide side, long volume) => new()
        {
            DealId = NextId(),
            OrderId = order.OrderId,
            PositionId = order.PositionId,
            Volume = volume,
            FilledVolume = volume,
            SymbolId = order.TradeData.SymbolId,
            CreateTimestamp = order.TradeData.HasOpenTimestamp ? order.TradeData.OpenTimestamp : Now(),
            ExecutionTimestamp = Now(),
            UtcLastUpdateTimestamp = Now(),
            ExecutionPrice = price,
            TradeSide = side,
            DealStatus = ProtoOADealStatus.Filled,
            MarginRate = price,
            Commission = 0,
            BaseToUsdConversionRate = 1
        };

        /// <summary>The position an order will open or change, as reported before it exists or alongside a pending order.</summary>
        private static ProtoOAPosition Placeholder(ProtoOAOrder order)
        {
            var position = new ProtoOAPosition
            {
                PositionId = order.PositionId, TradeData = order.TradeData.Clone(), PositionStatus = ProtoOAPositionStatus.PositionStatusCreated, Swap = 0
            };
            position.TradeData.Volume = 0;
            return position;
        }

        private static ProtoOAExecutionEvent Event(AccountState account, ProtoOAExecutionType type, ProtoOAOrder order, ProtoOAPosition position, ProtoOADeal deal = null)
        {
            var executionEvent = new ProtoOAExecutionEvent { CtidTraderAccountId = account.Id, ExecutionType = type, Order = order, Position = position };
            if (deal != null) executionEvent.Deal = deal;
            return executionEvent;
        }

        private static (string Code, string Description)? VolumeError(SymbolState symbol, long volume) =>
            volume < symbol.Seed.MinVolume || volume > symbol.Seed.MaxVolume || symbol.Seed.StepVolume > 0 && volume % symbol.Seed.StepVolume != 0
                ? ("TRADING_BAD_VOLUME", $"Volume {volume} of {symbol.Name} must be within {symbol.Seed.MinVolume}..{symbol.Seed.MaxVolume} in steps of {symbol.Seed.StepVolume}")
                : null;

        private static double OpenPrice(SymbolState symbol, ProtoOATradeSide side) => side == ProtoOATradeSide.Buy ? symbol.Ask : symbol.Bid;

        private static double ClosePrice(SymbolState symbol, ProtoOATradeSide side) => side == ProtoOATradeSide.Buy ? symbol.Bid : symbol.Ask;

        private static ProtoOATradeSide Opposite(ProtoOATradeSide side) => side == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;

        private static double? StopLossOf(ProtoOAOrder order) => order.HasStopLoss ? order.StopLoss : null;

        private static double? TakeProfitOf(ProtoOAOrder order) => order.HasTakeProfit ? order.TakeProfit : null;

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private static long ToVolume(SymbolState symbol, double lots) => (long)Math.Round(lots * symbol.Seed.LotSize);

        private static decimal ToLots(SymbolState symbol, long volume) => (decimal)volume / symbol.Seed.LotSize;

        private AccountState GetAccount(long accountId) =>
            _accounts.TryGetValue(accountId, out var account) ? account : throw new InvalidOperationException($"Unknown account {accountId}");

        private static SymbolState GetSymbol(AccountState account, string name) =>
            account.FindSymbol(name) ?? throw new InvalidOperationException($"Account {account.Id} does not trade {name}");

        private static void ThrowOnError((string Code, string Description)? error)
        {
            if (error is { } value) throw new InvalidOperationException($"{value.Code}: {value.Description}");
        }
    }
}
