/*
 * Seeds a master account's Orders dictionary with its current pending orders and open positions,
 * loaded through the accounts service. Pending orders and positions are both wrapped as order
 * models keyed by PositionId. Positions are added only when their symbol exists among the
 * profile's symbols, because the model needs that symbol's data.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using OpenAPI;
using OpenAPI.Models;

namespace melveVik.MirroringModule.Extensions;

public static class CtraderMasterAccountExtensions
{
	public static async Task FillMirrorOrders(this CtraderMasterAccount account, IProfile profile, ITradingAccountsService accountsService)
	{
		if (account is null)
			throw new ArgumentNullException(nameof(account));

		if (profile is null)
			throw new ArgumentNullException(nameof(profile));

		if (accountsService is null)
			throw new NullReferenceException(nameof(accountsService));

		// Both boolean flags are passed as true, and the resulting model supplies both the pending
		// orders and the positions below.
		var accountModel = await accountsService.GetAccountModelById(account.Model.Id, true, true);

		FillMirrorPendingOrders(account, accountModel.GetOrders(), profile);
		FillMirrorPositions(account, accountModel.GetPositions(), profile);
	}

	public static void FillMirrorPendingOrders(this CtraderMasterAccount account, System.Collections.Generic.IEnumerable<PendingOrder> orders, IProfile profile)
	{
		if (account is null)
			throw new ArgumentNullException(nameof(account));

		if (orders is null)
			throw new ArgumentNullException(nameof(orders));

		if (profile is null)
			throw new ArgumentNullException(nameof(profile));

		foreach (var order in orders)
		{
			var orderModel = new CtraderOrderModel(order);
			// TryAdd keeps whichever entry arrived first for a PositionId; entries already in the
			// dictionary are never overwritten, so calling this again adds only new ids.
			account.Orders.TryAdd(orderModel.PositionId, orderModel);
		}
	}

	public static void FillMirrorPositions(this CtraderMasterAccount account, System.Collections.Generic.IEnumerable<MarketOrder> positions, IProfile profile)
	{
		if (account is null)
			throw new ArgumentNullException(nameof(account));

		if (positions is null)
			throw new ArgumentNullException(nameof(positions));

		if (profile is null)
			throw new ArgumentNullException(nameof(profile));

		// Cast throws InvalidCastException if any profile symbol is not a CtraderSymbol.
		var symbols = profile.Symbols.Cast<Symbols.CtraderSymbol>().ToArray();

		foreach (var position in positions)
		{
			var symbol = symbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == position.TradeData.SymbolId);

			// Positions whose symbol is not in the profile are skipped silently.
			if (symbol is not null)
			{
				var orderModel = new CtraderOrderModel(position, symbol.Model);
				account.Orders.TryAdd(orderModel.PositionId, orderModel);
			}
		}
	}
}
