/*
 * Looks up a follower account symbol by name, ignoring case.
 */
using System;
using System.Linq;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using OpenAPI;
using OpenAPI.Models;

namespace melveVik.MirroringModule.Extensions;

public static class CtraderToMetaTraderSlaveAccountExtensions
{
	/// <summary>
	/// Returns null when no name matches or when the first match is not of type T.
	/// </summary>
	public static T GetMetaTraderSymbol<T>(this CtraderToMetaTraderSlaveAccount account, string symbolName) where T : MetaTraderSymbol => account.Symbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(symbolName, StringComparison.OrdinalIgnoreCase)) as T;
}
