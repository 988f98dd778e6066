/*
 * The base for cTrader follower accounts: ids, the account and token models, bindable selection
 * and enabled flags, a balance and equity refresh from the accounts service, and volume
 * normalisation against a symbol's limits.
 */
using melveVik.CtraderAccountsModule.Helpers;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.CsvConverters;
using melveVik.MirroringModule.SymbolMappings;
using OpenAPI;
using Prism.Mvvm;
using System;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.SlaveAccounts
{
    public abstract class CtraderSlaveAccount : SlaveAccountBase
    {
        private bool _isSelected;
        private bool _isEnabled;

        public long AccountId { get; set; }

        public long AccountNumber { get; set; }

        public AccountModel? Model { get; set; }

        public TokenModel? Token { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        /// <summary>
        /// Does nothing when Model is null; otherwise it overwrites Equity and Balance with the
        /// values fetched for Model.Id.
        /// </summary>
        public async Task UpdateBalanceAndEquity(ITradingAccountsService accountsService)
        {
            if (Model == null)
                return;

            var account = await accountsService.GetAccountModelById(Model.Id);
            Equity = account.Equity;
            Balance = account.Balance;
        }

        /// <summary>
        /// Rounds down to a multiple of StepVolume, then caps at MaxVolume and then raises to
        /// MinVolume, so MinVolume wins if the limits cross. StepVolume must be non-zero. Example:
        /// with step 100, min 1000 and max 5000, an input of 1250 gives 1200 and an input of 300
        /// gives 1000.
        /// </summary>
        public long NormalizeVolume(long volume, SymbolModel symbolModel)
        {
            var normalizedVolume = volume - (volume % symbolModel.StepVolume);

            if (normalizedVolume > symbolModel.MaxVolume)
                normalizedVolume = symbolModel.MaxVolume;

            if (normalizedVolume < symbolModel.MinVolume)
                normalizedVolume = symbolModel.MinVolume;

            return normalizedVolume;
        }
    }
}
