/*
 * Snaps a requested volume to the symbol's lot step and never returns less than its minimum lot.
 */
using System;
using melveVik.MirroringModule.Symbols;
using melveVik.SharedModule.Helpers;

namespace melveVik.MirroringModule.Extensions;

public static class MetaTraderSymbolExtensions
{
	public static decimal NormalizeVolume(this MetaTraderSymbol symbol, decimal volume)
	{
		var normalizedVolume = symbol.LotsStep * Math.Round(volume / symbol.LotsStep, 0);
		// Math.Round rounds midpoints to even. With step 0.01, 0.125 becomes 0.12; 0.004 rounds to
		// 0 and is raised to MinLot.
		return DecimalNormalizer.Normalize(normalizedVolume >= symbol.MinLot ? normalizedVolume : symbol.MinLot);
	}
}
