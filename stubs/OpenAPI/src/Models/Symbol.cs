/*
 * Stand-in for the Open API service library's symbol model: the symbol's name and full data, its
 * base and quote assets and the symbols that convert its quote asset to the deposit asset.
 */
using OpenAPI.Net;

namespace OpenAPI.Models
{
    public class Symbol
    {
        public string Name { get; init; }

        public ProtoOASymbol Data { get; init; }

        public long Id => Data.SymbolId;

        public ProtoOAAsset BaseAsset { get; init; }

        public ProtoOAAsset QuoteAsset { get; init; }

        public IReadOnlyList<ConversionSymbol> ConversionSymbols { get; init; } = Array.Empty<ConversionSymbol>();
    }

    public class ConversionSymbol
    {
        public long Id { get; init; }

        public string Name { get; init; }
    }
}
