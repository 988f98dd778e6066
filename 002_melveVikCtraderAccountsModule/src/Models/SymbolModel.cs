/*
 * Holds one trading account's symbol settings as sent by the broker API, plus derived values such
 * as tick size, pip size and volume limits in lots. FromSymbol builds a model from an API symbol
 * and the account's asset models, which must already be loaded. It also builds database keys for
 * the symbol, its schedule intervals and its conversion symbols from the symbol id and the account
 * id. Equality is decided by symbol id and trading account, so one symbol id on two accounts gives
 * two distinct models.
 */
using melveVik.CtraderAccountsModule.Helpers;
using OpenAPI.Models;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace melveVik.CtraderAccountsModule.Models
{
    public class SymbolModel : BindableBase
    {
        // Collection-related properties
        public string DatabaseId { get; set; }
        public long Id { get; set; }
        public string Name { get; set; }
        public int Digits { get; set; }
        public int StopLossDistance { get; set; }
        public int TakeProfitDistance { get; set; }
        public int PipPosition { get; set; }
        public string BaseAssetDatabaseId { get; set; }
        public string QuoteAssetDatabaseId { get; set; }

        /// <summary>
        /// Filled together with the matching asset DatabaseId values in FromSymbol, from the asset
        /// list passed in.
        /// </summary>
        public AssetModel BaseAsset { get; set; }
        public AssetModel QuoteAsset { get; set; }

        // Real properties
        public string Description { get; set; }
        public long MaxExposure { get; set; }
        public long MinVolume { get; set; }
        public long StepVolume { get; set; }
        public long MaxVolume { get; set; }
        public double SwapLong { get; set; }
        public double SwapShort { get; set; }
        public ProtoOADayOfWeek SwapRolloverThreeDays { get; set; }
        public long TradingAccountId { get; set; }
        public ProtoOATradingMode TradingMode { get; set; }
        public int SkipRolloverDays { get; set; }
        public long Commission { get; set; }
        public ProtoOACommissionType CommissionType { get; set; }
        public ProtoOASymbolDistanceType DistanceSetIn { get; set; }
        public bool EnableShortSelling { get; set; }
        public bool GuaranteedStopLoss { get; set; }
        public long GuaranteedStopLossCharge { get; set; }
        public int GuaranteedStopLossDistance { get; set; }
        public long MinCommission { get; set; }
        public string MinCommissionAsset { get; set; }
        public ProtoOAMinCommissionType MinCommissionType { get; set; }
        public long RolloverCommission { get; set; }
        /// <summary>
        /// Divisor for every lot conversion on this model and in the factories that build trades,
        /// orders and positions.
        /// </summary>
        public long LotSizeInCents { get; set; }
        public string ScheduleTimeZone { get; set; }
        /// <summary>
        /// Filled in FromSymbol from the symbol's schedule, one entry per interval.
        /// </summary>
        public List<SymbolScheduleInterval> ScheduleIntervals { get; set; }
        public List<ConversionSymbolModel> ConversionSymbols { get; set; }

        /// <summary>
        /// Removes slashes and dots and lower-cases the name, e.g. "EUR/USD" gives "eurusd"; a null
        /// or empty name gives an empty string.
        /// </summary>
        public string Code => !string.IsNullOrEmpty(Name) ? Name.Replace("/", string.Empty).Replace(".", string.Empty).ToLowerInvariant() : string.Empty;
        /// <summary>
        /// Ten to the power of minus Digits, e.g. Digits 5 gives 0.00001.
        /// </summary>
        public double TickSize => 1 / Math.Pow(10, Digits);
        /// <summary>
        /// Same rule using PipPosition, e.g. PipPosition 4 gives 0.0001.
        /// </summary>
        public double PipSize => 1 / Math.Pow(10, PipPosition);

        /// <summary>
        /// Each limit is converted with the lot size, and is 0 when either the volume or the lot
        /// size is 0.
        /// </summary>
        public decimal MinVolumeInLots => VolumeConverter.UnitsMonetaryToLots(MinVolume, LotSizeInCents);
        public decimal StepVolumeInLots => VolumeConverter.UnitsMonetaryToLots(StepVolume, LotSizeInCents);
        public decimal MaxVolumeInLots => VolumeConverter.UnitsMonetaryToLots(MaxVolume, LotSizeInCents);

        /// <summary>
        /// Both operators go through the static object.Equals, which gives true for two nulls and
        /// false for one null, and otherwise calls the Equals override below.
        /// </summary>
        public static bool operator !=(SymbolModel obj1, SymbolModel obj2) => !Equals(obj1, obj2);

        public static bool operator ==(SymbolModel obj1, SymbolModel obj2) => Equals(obj1, obj2);

        public override bool Equals(object obj)
        {
            return Equals(obj as SymbolModel);
        }

        public bool Equals(SymbolModel other)
        {
            return other != null &&
                   Id == other.Id &&
                   TradingAccountId == other.TradingAccountId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, TradingAccountId);
        }

        /// <summary>
        /// First throws InvalidOperationException when the symbol's base or quote asset id is
        /// missing from assets, so assets must hold both of them.
        /// </summary>
        public static SymbolModel FromSymbol(Symbol symbol, long accountId, IEnumerable<AssetModel> assets)
        {
            // The stop-loss, take-profit and guaranteed stop-loss distances are cast to int, and
            // MaxExposure to long. Interval keys follow the pattern start_end_symbol_account, e.g.
            // "0_3600_7_42".
            return new SymbolModel
            {
                DatabaseId = $"{accountId}_{symbol.Data.SymbolId}",
                Id = symbol.Data.SymbolId,
                Digits = symbol.Data.Digits,
                PipPosition = symbol.Data.PipPosition,
                SwapLong = symbol.Data.SwapLong,
                SwapShort = symbol.Data.SwapShort,
                StepVolume = symbol.Data.StepVolume,
                SwapRolloverThreeDays = symbol.Data.SwapRollover3Days,
                StopLossDistance = (int)symbol.Data.SlDistance,
                TakeProfitDistance = (int)symbol.Data.TpDistance,
                TradingMode = symbol.Data.TradingMode,
                SkipRolloverDays = symbol.Data.SkipRolloverDays,
                MinVolume = symbol.Data.MinVolume,
                MaxVolume = symbol.Data.MaxVolume,
                LotSizeInCents = symbol.Data.LotSize,
                MaxExposure = (long)symbol.Data.MaxExposure,
                Commission = symbol.Data.PreciseTradingCommissionRate,
                CommissionType = symbol.Data.CommissionType,
                DistanceSetIn = symbol.Data.DistanceSetIn,
                EnableShortSelling = symbol.Data.EnableShortSelling,
                GuaranteedStopLoss = symbol.Data.GuaranteedStopLoss,
                GuaranteedStopLossCharge = symbol.Data.GslCharge,
                GuaranteedStopLossDistance = (int)symbol.Data.GslDistance,
                MinCommission = symbol.Data.PreciseMinCommission,
                MinCommissionAsset = symbol.Data.MinCommissionAsset,
                MinCommissionType = symbol.Data.MinCommissionType,
                RolloverCommission = symbol.Data.RolloverCommission,
                ScheduleTimeZone = symbol.Data.ScheduleTimeZone,                
                Name = symbol.Name,                
                ScheduleIntervals = symbol.Data.Schedule.Select(interval => new SymbolScheduleInterval
                {
                    DatabaseId = $"{interval.StartSecond}_{interval.EndSecond}_{symbol.Data.SymbolId}_{accountId}",
                    StartSecond = (int)interval.StartSecond,
                    EndSecond = (int)interval.EndSecond,
                }).ToList(),                
                ConversionSymbols = symbol.ConversionSymbols.Select(conversionSymbol => new ConversionSymbolModel
                { 
                    ConversionSymbolId = conversionSymbol.Id,
                    DatabaseId = $"{conversionSymbol.Id}_{symbol.Data.SymbolId}_{accountId}",
                    SymbolDatabaseId = $"{accountId}_{symbol.Data.SymbolId}",
                }).ToList(),

                BaseAsset = assets.First(asset => asset.Id == symbol.BaseAsset.AssetId),
                BaseAssetDatabaseId = assets.First(asset => asset.Id == symbol.BaseAsset.AssetId).DatabaseId,
                QuoteAsset = assets.First(asset => asset.Id == symbol.QuoteAsset.AssetId),
                QuoteAssetDatabaseId = assets.First(asset => asset.Id == symbol.QuoteAsset.AssetId).DatabaseId,
            };
        }
    }
}
