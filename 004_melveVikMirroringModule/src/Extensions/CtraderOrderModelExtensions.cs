/*
 * Keeps order models in step with execution events and decides whether an amend request would
 * actually change anything. Update copies identifiers, side, protection settings and expiry from
 * the event. It recomputes price and volume except for stop-loss/take-profit events. The two
 * IsAnythingToAmend overloads compare a model against a position amend or an order amend, ignoring
 * stop-loss and take-profit moves smaller than one pip.
 */
using System;
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Models;
using OpenAPI;

namespace melveVik.MirroringModule.Extensions;

public static class CtraderOrderModelExtensions
{
	public static void Update(this CtraderOrderModel order, ProtoOAExecutionEvent executionEvent, SymbolModel symbol)
	{
		// A filled order is recorded as Market whatever its original type; otherwise the event's
		// order type is kept.
		order.Type = executionEvent.Order.OrderStatus != ProtoOAOrderStatus.OrderStatusFilled ? executionEvent.Order.OrderType : ProtoOAOrderType.Market;
		order.OrderId = executionEvent.Order.OrderId;
		order.PositionId = executionEvent.Position.PositionId;
		order.SymbolId = executionEvent.Order.TradeData.SymbolId;
		order.ExpiryTime = executionEvent.Order.GetExpiryTime();
		order.GuaranteedStopLoss = executionEvent.Order.TradeData.GuaranteedStopLoss;
		order.TrailingStopLoss = executionEvent.Order.TrailingStopLoss;
		order.TradeSide = executionEvent.Order.TradeData.TradeSide;
		order.StopLossInPrice = executionEvent.GetStopLossInPrice(symbol);
		order.TakeProfitInPrice = executionEvent.GetTakeProfitInPrice(symbol);

		if (executionEvent.Position.HasStopLossTriggerMethod && order.StopLossInPrice.HasValue)
			order.StopLossTriggerMethod = executionEvent.Position.StopLossTriggerMethod;

		// Stop-loss/take-profit events carry no meaningful price or size for the position, so
		// price and volume are left as they were.
		if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
		{
			order.Price = executionEvent.Order.GetPrice();
			order.SetVolume(executionEvent);
		}

		// IsPosition is sticky: once a fill or partial fill sets it, later events never clear it.
		if (!order.IsPosition)
			order.IsPosition = executionEvent.ExecutionType is ProtoOAExecutionType.OrderFilled or ProtoOAExecutionType.OrderPartialFill;
	}

	public static void SetVolume(this CtraderOrderModel orderModel, ProtoOAExecutionEvent executionEvent)
	{
		var volume = executionEvent.Order.GetVolume();

		// Closing orders and cancellations subtract their volume: a position of 100 with a closing
		// order of 30 drops to 70.
		if (executionEvent.Order.ClosingOrder || executionEvent.ExecutionType == ProtoOAExecutionType.OrderCancelled)
		{
			orderModel.Volume -= volume;
		}
		else if (orderModel.Volume > 0 && orderModel.IsPosition)
		{
			// On an existing position, a deal with close details sets volume to the order volume
			// minus the closed volume, for example 100 − 30 = 70. Without close details the volume
			// is added, for example 100 + 50 = 150.
			if (executionEvent.Deal?.ClosePositionDetail is not null && executionEvent.Deal.ClosePositionDetail.HasClosedVolume)
				orderModel.Volume = volume - executionEvent.Deal.ClosePositionDetail.ClosedVolume;
			else
				orderModel.Volume += volume;
		}
		else
		{
			// The first fill, or any pending order, simply takes the event's volume.
			orderModel.Volume = volume;
		}
	}

	/// <summary>
	/// Stop loss and take profit count as changed only when they differ by at least one pip size.
	/// With pip 0.0001, 1.10000 against 1.10005 is no change. A missing value compares as 0.
	/// </summary>
	public static bool IsAnythingToAmend(this CtraderOrderModel order, ProtoOAAmendPositionSLTPReq amendRequest, SymbolModel symbol) => Math.Abs(order.StopLossInPrice.GetValueOrDefault() - amendRequest.StopLoss) >= symbol.PipSize
																																															  || Math.Abs(order.TakeProfitInPrice.GetValueOrDefault() - amendRequest.TakeProfit) >= symbol.PipSize
																																															  || order.TrailingStopLoss != amendRequest.TrailingStopLoss
																																															  || order.StopLossTriggerMethod != amendRequest.StopLossTriggerMethod
																																															  || order.GuaranteedStopLoss != amendRequest.GuaranteedStopLoss;

	public static bool IsAnythingToAmend(this CtraderOrderModel order, ProtoOAAmendOrderReq amendRequest, SymbolModel symbol)
	{
		// The relevant price is LimitPrice for limit orders and StopPrice for every other type.
		var price = order.Type == ProtoOAOrderType.Limit ? order.Price != amendRequest.LimitPrice : order.Price != amendRequest.StopPrice;
		var expirationTime = order.ExpiryTime != DateTimeOffset.FromUnixTimeMilliseconds(amendRequest.ExpirationTimestamp);
		var anythingChanged = Math.Abs(order.StopLossInPrice.GetValueOrDefault() - amendRequest.StopLoss) >= symbol.PipSize || Math.Abs(order.TakeProfitInPrice.GetValueOrDefault() - amendRequest.TakeProfit) >= symbol.PipSize || order.TrailingStopLoss != amendRequest.TrailingStopLoss;

		// Volume, guaranteed stop and trigger method are compared only when price, expiry and stop
		// loss/take profit all match; any difference in those earlier fields already returns true.
		if (!anythingChanged && !price && !expirationTime)
			return order.GuaranteedStopLoss != amendRequest.GuaranteedStopLoss || order.Volume != amendRequest.Volume || amendRequest.StopTriggerMethod != order.StopLossTriggerMethod;

		return true;
	}
}
