/*
 * Sizes copied trades for a cTrader follower of a MetaTrader lead. It picks the effective volume
 * type and fetches account sizes only when risk-based sizing needs them. It then hands the lot
 * calculation to the base class and converts the result to cTrader units. MirrorOrders holds
 * per-order mirror state keyed by a long id.
 */
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Helpers;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.SymbolMappings;
using OpenAPI;
using System.Collections.Concurrent;

namespace melveVik.MirroringModule.SlaveAccounts
{
    public abstract class MetaTraderToCtraderSlaveAccount : CtraderSlaveAccount
    {
        public async Task<long?> GetVolumeInUnits(decimal masterVolumeInLots, string masterSymbolName, SymbolModel slaveSymbol, ITradingAccountsService accountsService, MetaTraderAccountClient mt4AccountClient)
        {
            var volumeType = VolumeType;
            // A manual mapping with a non-zero VolumeAmount overrides the account's volume type,
            // the same choice the base GetVolumeInLots makes.
            if (SymbolMappingType == SymbolMappingType.Manual)
            {
                var symbolMapping = GetSymbolMapping(masterSymbolName);
                if (symbolMapping != null && symbolMapping.VolumeAmount != 0)
                {
                    volumeType = symbolMapping.VolumeType;
                }
            }

            decimal accountSize = default;
            if (volumeType == VolumeType.AutoRiskBalance || volumeType == VolumeType.AutoRiskEquity)
            {
                // The risk formulas multiply by this account's refreshed Balance or Equity and
                // divide by the MetaTrader client's figure, which is passed as the lead's account
                // size.
                var account = await accountsService.GetAccountModelById(Model.Id);
                Balance = account.Balance;
                Equity = account.Equity;

                var (accountBalance, accountEquity) = await mt4AccountClient.GetBalanceEquity();

                accountSize = volumeType switch
                {
                    VolumeType.AutoRiskBalance => accountBalance,
                    VolumeType.AutoRiskEquity => accountEquity,
                    _ => throw new System.InvalidOperationException("Invalid Volume Type")
                };
            }

            var volumeInLots = GetVolumeInLots(masterVolumeInLots, accountSize, masterSymbolName, slaveSymbol.MaxVolumeInLots, slaveSymbol.MinVolumeInLots, slaveSymbol.StepVolumeInLots);
            // Null means manual mode found no mapping or the volume type is unknown, so nothing is
            // sized.
            if (!volumeInLots.HasValue)
            {
                return null;
            }

            return volumeInLots.Value.LotsToUnitsMonetary(slaveSymbol.LotSizeInCents);
        }

        public ConcurrentDictionary<long, MetaTraderToCtraderMirrorOrderModel> MirrorOrders { get; } = new ConcurrentDictionary<long, MetaTraderToCtraderMirrorOrderModel>();
    }
}
