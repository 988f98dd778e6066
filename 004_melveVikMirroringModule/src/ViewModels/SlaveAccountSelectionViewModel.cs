/*
 * Base for screens that pick follower accounts and set per-screen trade options. Each option
 * setter stores its value and then calls an abstract hook, so subclasses decide how to apply it to
 * their accounts. A browse command lets the user pick a symbol-mapping CSV for one account. The
 * file is read with the mapping type that matches the account's platform, and its path is stored
 * on the account only if that read returns normally. Column colour settings are reloaded when an
 * account column settings change is handled.
 */
using System;
using System.IO;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.SharedModule.Helpers;
using Prism.Mvvm;
using Prism.Commands;
using Prism.Events;
using melveVik.MirroringModule.Utils;
using melveVik.MirroringModule.SymbolMappings;
using System.Windows;
using Microsoft.Win32;

namespace melveVik.MirroringModule.ViewModels
{
    public abstract class SlaveAccountSelectionViewModel : ViewModelBase
    {
        private bool _reverseTrading;
        private bool _syncOpenOrders;
        private bool _syncClosedOrders;
        private bool _ignoreNewTrades;

        protected SlaveAccountSelectionViewModel(IEventAggregator eventAggregator, AccountColumnsSettings columnsSettings)
        {
            EventAggregator = eventAggregator;

            ColumnsSettings = columnsSettings;

            BrowseSymbolMappingFileCommand = new DelegateCommand<ISlaveAccount>(BrowseSymbolMappingFile);
        }

        public DelegateCommand<ISlaveAccount> BrowseSymbolMappingFileCommand
        {
            get;
        }
        
        protected IEventAggregator EventAggregator
        {
            get;
        }

        public AccountColumnsSettings ColumnsSettings
        {
            get;
        }

        /// <summary>
        /// Each option setter calls its hook after SetProperty without checking that method's
        /// result, so the hook runs even when the value did not change.
        /// </summary>
        public bool ReverseTrading
        {
            get => _reverseTrading;

            set
            {
                SetProperty(ref _reverseTrading, value);

                OnReverseTradingChanged(value);
            }
        }

        public bool SyncOpenOrders
        {
            get => _syncOpenOrders;

            set
            {
                SetProperty(ref _syncOpenOrders, value);

                OnSyncOpenOrdersChanged(value);
            }
        }

        public bool SyncClosedOrders
        {
            get => _syncClosedOrders;

            set
            {
                SetProperty(ref _syncClosedOrders, value);

                OnSyncClosedOrdersChanged(value);
            }
        }
        
        public bool IgnoreNewTrades
        {
            get => _ignoreNewTrades;

            set
            {
                SetProperty(ref _ignoreNewTrades, value);

                IgnoreNewTradesChanged(value);
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so on unload no change notification is raised and no
        /// hook is called for these three options.
        /// </summary>
        protected override void Unloaded()
        {
            _reverseTrading = false;
            _syncOpenOrders = false;
            _syncClosedOrders = false;
        }

        /// <summary>
        /// Accepts only SlaveAccountBase accounts and throws ArgumentException for any other
        /// account before opening a dialog.
        /// </summary>
        private void BrowseSymbolMappingFile(ISlaveAccount account)
        {
            if (account is not SlaveAccountBase slaveAccountBase)
            {
                throw new ArgumentException("The provided account is not a base slave account");
            }

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                DefaultExt = ".csv",
                Filter = "Comma Separated Values (.csv)|*.csv",
                CheckPathExists = true,
                ValidateNames = true,
                Title = "Symbol Mapping Sample File"
            };

            bool? result = openFileDialog.ShowDialog();

            // A cancelled dialog, or a chosen path that no longer exists, leaves the account's
            // mapping path unchanged.
            if (result == true && File.Exists(openFileDialog.FileName))
            {
                // The mapping file is read with the type matching the account kind, and the result
                // is not kept. If the read throws, or the account kind is unsupported, the next
                // assignment is skipped and the old path remains.
                if (account is CtraderSlaveAccount)
                {
                    SymbolMappingsReaderWriter.GetSymbolMappings<CtraderSymbolMapping>(openFileDialog.FileName);
                }
                else if (account is MetaTraderSlaveAccount)
                {
                    SymbolMappingsReaderWriter.GetSymbolMappings<MetaTraderSymbolMapping>(openFileDialog.FileName);
                }
                else
                {
                    throw new InvalidOperationException($"Not supported slave account type, there is no symbol mapping type that" +
                        $" matches the slave account type {account.GetType()}");
                }

                slaveAccountBase.SymbolMappingFilePath = openFileDialog.FileName;
            }
        }
        
        /// <summary>
        /// Acts only on AccountColumnsSettings changes, reloading the settings and notifying
        /// bindings so the colours are redrawn.
        /// </summary>
        protected void ColumnColorSettingsChangedEvent_Handler(Type settingsType)
        {
            if (settingsType == typeof(AccountColumnsSettings))
            {
                ColumnsSettings.Reload();

                RaisePropertyChanged("ColumnsSettings");
            }
        }

        protected abstract void OnReverseTradingChanged(bool value);
        protected abstract void OnSyncOpenOrdersChanged(bool value);
        protected abstract void OnSyncClosedOrdersChanged(bool value);
        protected abstract void IgnoreNewTradesChanged(bool value);
    }
}
