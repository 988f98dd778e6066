/*
 * Marks stored accounts inactive when an accounts-updated event asks for it. OnStart subscribes
 * the handler to the Prism event and OnStop unsubscribes it, so disabling happens only between
 * those calls. Each run selects accounts, sets IsActive to false and writes them back through the
 * repository.
 */
using System.Linq;
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using Prism.Events;
using Services;

namespace melveVik.CtraderAccountsModule.Services
{
    public class AccountsUpdatedService : Service
    {
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEventAggregator _eventAggregator;

        public AccountsUpdatedService(
            IEntityRepository<AccountModel> accountsRepository,
            IEventAggregator eventAggregator)
        {
            _accountsRepository = accountsRepository;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// The handler is async void so it fits the event's action delegate, which means the
        /// publisher does not wait for the repository work.
        /// </summary>
        private async void AccountsUpdatedEvent_Handler(AccountsUpdatedEventArgs args)
        {
            // Nothing happens unless disabling was requested and the user id is non-zero; this id
            // check applies even when explicit account ids are supplied.
            if (!args.DisableNotAuthorizedAccounts || args.UserId == 0)
                return;
            // A null id list disables every stored account of that user, while a given list
            // ignores the user id. An empty list selects nothing. If GetAll fails, the
            // OnlyOnRanToCompletion continuation is cancelled and the await throws.
            AccountModel[] notAuthorizedAccounts = args.NotAuthorizedAccountIds == null
                ? (await _accountsRepository.GetAll().ContinueWith(task => task.Result
                    .Where(account => account.UserId == args.UserId).ToArray(),
                    TaskContinuationOptions.OnlyOnRanToCompletion))
                : (await _accountsRepository.GetAll().ContinueWith(task => task.Result
                    .Where(account => args.NotAuthorizedAccountIds.Contains(account.Id)).ToArray(),
                    TaskContinuationOptions.OnlyOnRanToCompletion));
            foreach (AccountModel notAuthorizedAccount in notAuthorizedAccounts)
                notAuthorizedAccount.IsActive = false;
            await _accountsRepository.AddOrUpdate(notAuthorizedAccounts);
        }

        protected override Task OnStart()
        {
            _eventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(AccountsUpdatedEvent_Handler);
            return Task.CompletedTask;
        }

        protected override Task OnStop()
        {
            _eventAggregator.GetEvent<AccountsUpdatedEvent>().Unsubscribe(AccountsUpdatedEvent_Handler);
            return Task.CompletedTask;
        }
    }
}
