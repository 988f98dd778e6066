/*
 * Shared base for profile creators whose master is a MetaTrader terminal. Subclasses supply the
 * master port check, which is also the whole profile validity test. LoadMasterAccountSymbols
 * checks the port, opens a MetaTraderAccountClient on it, sends a symbols request and shows a
 * cancellable progress dialog. The reply arrives on the client's message event: the CSV after the
 * prefix line is parsed into symbol records for the master's platform, and those records replace
 * the Symbols list. A single local Cleanup routine disposes the client and closes the dialog, and
 * the cancel, reply and failure paths all call it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.Utils;
using melveVik.SharedModule.Adapters;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using melveVik.Services.Data.Core;

namespace melveVik.MirroringModule.ViewModels
{
    public abstract class MetaTraderToCtraderProfileCreatorBaseViewModel : ProfileCreatorViewModel
    {
        protected MetaTraderToCtraderProfileCreatorBaseViewModel(IEntityRepository<IProfile> mirroringProfilesRepository,
            IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator, IRegionManager regionManager) : base(
            mirroringProfilesRepository, eventAggregator, dialogCoordinator)
        {
            RegionManager = regionManager;
            LoadMasterAccountSymbolsCommand = new DelegateCommand(LoadMasterAccountSymbols);
        }

        public DelegateCommand LoadMasterAccountSymbolsCommand { get; }
        protected IRegionManager RegionManager { get; }

        protected override async Task<bool> IsProfileValid()
        {
            return await IsMasterPortValid();
        }

        protected abstract Task<bool> IsMasterPortValid();

        /// <summary>
        /// Does nothing when the port check fails, since that check shows its own error dialog. It
        /// also does nothing when the master account is not a MetaTraderMasterAccount.
        /// </summary>
        private async void LoadMasterAccountSymbols()
        {
            if (!await IsMasterPortValid() || !(Profile.MasterAccount is MetaTraderMasterAccount masterAccount))
            {
                return;
            }

            var client = new MetaTraderAccountClient(masterAccount.Port);
            var dialogController = await DialogCoordinator.ShowProgressAsync(this, "Getting Symbols", "Trying to connect, please wait...", true);

            // Cancel, reply and connection failure can all reach this routine, sometimes more than
            // once. Each step therefore checks whether the client is already disposed or the
            // dialog already closed before acting.
            async Task Cleanup()
            {
                if (!client.IsDisposed)
                {
                    client.Dispose();
                }

                if (dialogController.IsOpen)
                {
                    await dialogController.CloseAsync();
                }
            }

            dialogController.Canceled += async (sender, e) => await Cleanup();
            client.OnMessageReceivedEvent += async (e, message) =>
            {
                try
                {
                    // Only a reply that starts with the line "symbols" plus CRLF is parsed.
                    // Stripping that line leaves text that starts with the CSV header.
                    if (!string.IsNullOrEmpty(message) && message.StartsWith("symbols\r\n", StringComparison.OrdinalIgnoreCase))
                    {
                        message = message.Replace("symbols\r\n", string.Empty, StringComparison.OrdinalIgnoreCase);

                        // The client is disposed as soon as the reply is recognized, before any
                        // parsing starts.
                        if (!client.IsDisposed)
                        {
                            client.Dispose();
                        }

                        dialogController.SetMessage("Parsing data, please wait...");

                        // Setting both callbacks to null stops CsvHelper from throwing when the
                        // header or fields do not match the record class; missing columns simply
                        // keep their default values.
                        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                        {
                            HeaderValidated = null,
                            MissingFieldFound = null
                        };

                        using var reader = new StringReader(message);
                        using var csv = new CsvReader(reader, config);

                        ISymbol[] symbols;
                        // Every master that is not an Mt4ToCtraderMasterAccount is parsed with the
                        // Mt5 record layout.
                        if (!(masterAccount is Mt4ToCtraderMasterAccount))
                        {
                            var records = csv.GetRecords<Mt5ToCtraderSymbol>();
                            symbols = records.ToArray();
                        }
                        else
                        {
                            var records = csv.GetRecords<Mt4ToCtraderSymbol>();
                            symbols = records.Cast<ISymbol>().ToArray();
                        }

                        Symbols.Change(symbols);
                    }
                }
                finally
                {
                    // Runs for every received message, so the client and dialog are closed after
                    // the first message whether or not it carried symbols.
                    await Cleanup();
                }
            };

            try
            {
                await client.ConnectAsync();
                await client.SendMessage("symbols");
            }
            catch
            {
                // When the connect or send fails, the dialog is closed and the client disposed
                // before the exception is rethrown.
                await Cleanup();
                throw;
            }
        }
    }
}
