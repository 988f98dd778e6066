/*
 * Sizes a cTrader follower's order from a cTrader master order and keeps a thread-safe map from
 * long keys to mirror order models. GetVolumeInUnits converts the master volume from units to lots
 * and lets the inherited GetVolumeInLots apply the volume type and the slave symbol's limits. It
 * then converts the result back to units using the slave symbol's lot size.
 */
using melveVik.CtraderAccountsModule.Helpers;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.SymbolMappings;
using OpenAPI;
using OpenAPI.Models;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.SlaveAccounts
{
    public class CtraderToCtraderSlaveAccount : CtraderSlaveAccount
    {
        /// <summary>
        /// ConcurrentDictionary lets several threads add and remove entries without extra locking.
        /// </summary>
        public ConcurrentDictionary<long, CtraderToCtraderMirrorOrderModel> MirrorOrders { get; } = new();

        public override string ProfileName { get; set; } = null!;

        /// <summary>
        /// A manual mapping row for the master symbol overrides the account VolumeType only when
        /// its VolumeAmount is non-zero. For the two risk types, the slave's balance and equity are
        /// refreshed first, and the master's balance or equity becomes the risk size. The method
        /// returns null on cancellation or when the lot calculation yields null.
        /// </summary>
        public async Task<long?> GetVolumeInUnits(long masterVolumeInUnits, CtraderMasterAccount masterAccount,
            SymbolModel masterSymbol, SymbolModel slaveSymbol, ITradingAccountsService accountsService)
        {
            VolumeType volumeType = VolumeType;

            if (SymbolMappingType == SymbolMappingType.Manual)
            {
                var symbolMapping = GetSymbolMapping(masterSymbol.Name!);
                if (symbolMapping != null)
                {
                    if (symbolMapping.VolumeAmount != decimal.Zero)
                        volumeType = symbolMapping.VolumeType;
                }
            }

            // For the other volume types the risk size stays 0.
            decimal volumeToUseAsRiskSize = default;

            if (volumeType == VolumeType.AutoRiskBalance || volumeType == VolumeType.AutoRiskEquity)
            {
                // Update balance and equity
                try
                {
                    await UpdateBalanceAndEquity(accountsService);

                    var masterAccountModel = await accountsService.GetAccountModelById(masterAccount.Model.Id);

                    volumeToUseAsRiskSize = volumeType == VolumeType.AutoRiskBalance ?
                        masterAccountModel.Balance : masterAccountModel.Equity;

                    // Example: AutoRiskEquity with master equity 0 and balance 10000 uses 10000 as
                    // the risk size.
                    if (volumeToUseAsRiskSize == decimal.Zero)
                        volumeToUseAsRiskSize = masterAccountModel.Balance;
                }
                catch (TaskCanceledException)
                {
                    // This exception is raised when the cancellation happens,
                    // cancellation occurs when Disconnect is called
                    return null;
                }
            }

            // Each side uses its own symbol's LotSizeInCents, so master and slave symbols with
            // different lot sizes still convert correctly.
            var masterVolumeInLots = VolumeConverter.UnitsMonetaryToLots(masterVolumeInUnits, masterSymbol.LotSizeInCents);

            var slaveVolumeInLots = GetVolumeInLots(masterVolumeInLots, volumeToUseAsRiskSize, masterSymbol.Name, slaveSymbol.MaxVolumeInLots,
                slaveSymbol.MinVolumeInLots, slaveSymbol.StepVolumeInLots);

            return slaveVolumeInLots is not null ? VolumeConverter.LotsToUnitsMonetary(slaveVolumeInLots.Value, slaveSymbol.LotSizeInCents) : null;
        }
    }
}
