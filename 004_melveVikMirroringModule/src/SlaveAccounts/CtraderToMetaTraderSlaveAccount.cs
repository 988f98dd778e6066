/*
 * Sizes a MetaTrader follower's order, in lots, from a cTrader master order. GetVolumeInLots
 * converts the master's unit volume to lots with the master symbol's lot size and picks the volume
 * type. When that type is risk-based, it fetches the risk figures. It then hands off to the
 * inherited lot calculation, bounded by the MetaTrader symbol's MaxLot, MinLot and LotsStep.
 */
using melveVik.CtraderAccountsModule.Helpers;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Symbols;
using OpenAPI;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.SlaveAccounts
{
    public abstract class CtraderToMetaTraderSlaveAccount : MetaTraderSlaveAccount
    {
        /// <summary>
        /// The symbol, service, server and client arguments are checked up front and throw
        /// ArgumentNullException when null. A manual mapping row overrides the account VolumeType
        /// only when its VolumeAmount is non-zero.
        /// </summary>
        public async Task<decimal?> GetVolumeInLots(long masterVolumeInUnits, CtraderMasterAccount masterAccount,
            SymbolModel masterSymbol, MetaTraderSymbol slaveSymbol, ITradingAccountsService accountsService,
                MetaTraderAccountServer mt4AccountServer, TcpClient tcpClient)
        {
            if (masterSymbol == null)
                throw new ArgumentNullException(nameof(masterSymbol));
            if (slaveSymbol == null)
                throw new ArgumentNullException(nameof(slaveSymbol));
            if (accountsService == null)
                throw new ArgumentNullException(nameof(accountsService));
            if (mt4AccountServer == null)
                throw new ArgumentNullException(nameof(mt4AccountServer));
            if (tcpClient == null)
                throw new ArgumentNullException(nameof(tcpClient));

            var masterVolumeInLots = VolumeConverter.UnitsMonetaryToLots(masterVolumeInUnits, masterSymbol.LotSizeInCents);

            VolumeType volumeType = VolumeType;

            if (SymbolMappingType == SymbolMappingType.Manual)
            {
                var symbolMapping = GetSymbolMapping(masterSymbol.Name);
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
                await UpdateBalanceAndEquity(mt4AccountServer, tcpClient);

                try
                {
                    var masterAccountModel = await accountsService.GetAccountModelById(masterAccount.Model.Id);

                    // The master's balance or equity, whichever the type names, becomes the risk
                    // size exactly as fetched.
                    volumeToUseAsRiskSize = volumeType == VolumeType.AutoRiskBalance ?
                        masterAccountModel.Balance : masterAccountModel.Equity;
                }
                catch (TaskCanceledException)
                {
                    // This exception is raised when the cancellation happens,
                    // cancellation occurs when Disconnect is called
                    return null;
                }
            }

            // The lot limits and step come from the slave MetaTraderSymbol, and the result is
            // already in lots, so no conversion back to units follows.
            return GetVolumeInLots(masterVolumeInLots, volumeToUseAsRiskSize, masterSymbol.Name, slaveSymbol!.MaxLot,
                slaveSymbol!.MinLot, slaveSymbol!.LotsStep);
        }
    }
}
