/*
 * Rebuilds a follower account's mirror records from its current pending orders and positions. Only
 * trades whose label passes the profile's check are taken. Each is keyed by the PositionId taken
 * from its label and paired with the master order that has that PositionId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using OpenAPI;
using OpenAPI.Models;

namespace melveVik.MirroringModule.Extensions;

public static class CtraderToCtraderSlaveAccountExtensions
{
	public static async Task FillMirrorOrders(this CtraderToCtraderSlaveAccount account, IProfile profile, ITradingAccountsService accountsService, CtraderOrderModel[] masterOrders)
	{
		if (account is null)
			throw new ArgumentNullException(nameof(account));

		if (profile is null)
			throw new ArgumentNullException(nameof(profile));

		if (accountsService is null)
			throw new NullReferenceException(nameof(accountsService));

		// Both boolean flags are passed as true; the loaded model supplies both lists filled
		// below.
		var accountModel = await accountsService.GetAccountModelById(account.Model.Id, true, true);

		FillMirrorPendingOrders(account, accountModel.GetOrders(), profile, masterOrders);
		FillMirrorPositions(account, accountModel.GetPositions(), profile, masterOrders);
	}

	private static void FillMirrorPendingOrders(this CtraderToCtraderSlaveAccount account, System.Collections.Generic.IEnumerable<PendingOrder> orders, IProfile profile, CtraderOrderModel[] masterOrders)
	{
		foreach (var order in orders)
		{
			// Trades without a valid label are skipped, so follower trades that did not come from
			// mirroring are never tracked.
			if (!profile.IsLabelValid(order.TradeData.Label, out var orderLabel))
				continue;

			// The master order may be null when no master order matches; the mirror record is
			// still created with it.
			var masterOrder = masterOrders.FirstOrDefault(iOrder => iOrder.PositionId == orderLabel!.PositionId);
			// TryAdd leaves an existing record for the same PositionId unchanged, so the first
			// trade found for a PositionId wins.
			account.MirrorOrders.TryAdd(orderLabel!.PositionId, new CtraderToCtraderMirrorOrderModel(order, masterOrder));
		}
	}

	private static void FillMirrorPositions(this CtraderToCtraderSlaveAccount account, System.Collections.Generic.IEnumerable<MarketOrder> positions, IProfile profile, CtraderOrderModel[] masterOrders)
	{
		foreach (var position in positions)
		{
			if (!profile.IsLabelValid(position.TradeData.Label, out var orderLabel))
				continue;

			var masterOrder = masterOrders.FirstOrDefault(iOrder => iOrder.PositionId == orderLabel!.PositionId);
			// The symbol comes from the follower account's own symbol list; positions whose symbol
			// is missing there are skipped.
			var slaveSymbol = account.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == position.TradeData.SymbolId);

			if (slaveSymbol is not null)
				account.MirrorOrders.TryAdd(orderLabel!.PositionId, new CtraderToCtraderMirrorOrderModel(position, slaveSymbol, masterOrder));
		}
	}
}
