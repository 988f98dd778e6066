/*
 * Keeps the category list and the categories of the edited accounts in step. It works on one
 * account passed as the "Account" navigation parameter, or on whatever accounts
 * AccountsSelectionChangedEvent reports. Each category's IsSelected shows whether every one of
 * those accounts has it, and toggling a category writes that change to all of them and saves them.
 * Adding, renaming and removing go through the categories repository. SetSelectedCategoryNames
 * runs after every change to recompute IsSelected and the summary text, and it gates the selection
 * command so its own updates are not taken as user toggles.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Events;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Models;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.Services.Data.Core;

namespace melveVik.CtraderAccountsModule.ViewModels
{
    public class CategoryViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEntityRepository<CategoryModel> _categoriesRepository;
        private readonly CustomDialogCoordinator _dialogCoordinator;

        private ObservableCollection<CategoryModel> _categories;
        private List<AccountModel> _accounts;
        private string _categoryName;
        private string _selectedCategoryNames;
        private bool _isPopupOpen;
        private bool _isRenamingCategory;
        private bool _isCategorySelectionEnabled;
        /// <summary>
        /// This gates CategorySelectionChangedCommand. It is false while SetSelectedCategoryNames
        /// rewrites IsSelected, and it stays false when there are no categories or no accounts, so
        /// toggles then do nothing.
        /// </summary>
        private bool _isCategorySelectionChangedCommandCanExecute;
        /// <summary>
        /// Holds the category being edited from RenameCategory until ChangeCategoryName or
        /// CancelCategoryRename, and is null otherwise.
        /// </summary>
        private CategoryModel _categoryToRename;

        public CategoryViewModel(
          IEntityRepository<AccountModel> accountsRepository,
          IEntityRepository<CategoryModel> categoriesRepository,
          IEventAggregator eventAggregator,
          CustomDialogCoordinator dialogCoordinator)
        {
            _accountsRepository = accountsRepository;
            _categoriesRepository = categoriesRepository;
            _eventAggregator = eventAggregator;
            _dialogCoordinator = dialogCoordinator;

            // This command's enabled state comes from a field, so it changes only when
            // SetSelectedCategoryNames raises CanExecuteChanged.
            CategorySelectionChangedCommand = new DelegateCommand<CategoryModel>(CategorySelectionChanged_Handler, category => _isCategorySelectionChangedCommandCanExecute);

            AddCategoryCommand = new DelegateCommand(AddCategory, () => !string.IsNullOrEmpty(CategoryName)).ObservesProperty(() => CategoryName);
            ShowCategoriesCommand = new DelegateCommand(ShowCategories);
            RemoveCategoryCommand = new DelegateCommand<CategoryModel>(RemoveCategory);
            RenameCategoryCommand = new DelegateCommand<CategoryModel>(RenameCategory);
            ChangeCategoryNameCommand = new DelegateCommand(ChangeCategoryName);
            CancelCategoryRenameCommand = new DelegateCommand(CancelCategoryRename);
            // The predicate is re-checked only when Accounts is replaced, not when items are added
            // to or removed from the existing list.
            ClearAccountCategoriesCommand = new DelegateCommand(ClearAccountCategories, () => Accounts != null && Accounts.Any()).ObservesProperty(() => Accounts);
            RemoveAllCategoriesCommand = new DelegateCommand(RemoveAllCategories);
        }

        public DelegateCommand<CategoryModel> CategorySelectionChangedCommand { get; set; }

        public ObservableCollection<CategoryModel> Categories
        {
            get { return _categories; }
            set { SetProperty(ref _categories, value); }
        }

        public List<AccountModel> Accounts
        {
            get { return _accounts; }
            set { SetProperty(ref _accounts, value); }
        }

        public string CategoryName
        {
            get { return _categoryName; }
            set { SetProperty(ref _categoryName, value); }
        }

        public string SelectedCategoryNames
        {
            get { return _selectedCategoryNames; }
            set { SetProperty(ref _selectedCategoryNames, value); }
        }

        public DelegateCommand AddCategoryCommand { get; set; }

        public DelegateCommand ShowCategoriesCommand { get; set; }

        public bool IsPopupOpen
        {
            get { return _isPopupOpen; }
            set { SetProperty(ref _isPopupOpen, value); }
        }

        public bool IsRenamingCategory
        {
            get { return _isRenamingCategory; }
            set { SetProperty(ref _isRenamingCategory, value); }
        }

        public bool IsCategorySelectionEnabled
        {
            get { return _isCategorySelectionEnabled; }
            set { SetProperty(ref _isCategorySelectionEnabled, value); }
        }

        public DelegateCommand<CategoryModel> RemoveCategoryCommand { get; set; }

        public DelegateCommand<CategoryModel> RenameCategoryCommand { get; set; }

        public DelegateCommand ChangeCategoryNameCommand { get; set; }

        public DelegateCommand CancelCategoryRenameCommand { get; set; }

        public DelegateCommand ClearAccountCategoriesCommand { get; set; }

        public DelegateCommand RemoveAllCategoriesCommand { get; set; }

        protected override async void Loaded()
        {
            // Categories are loaded before the account source is chosen, so the summary computed
            // below sees the full list.
            var categories = await _categoriesRepository.GetAll();
            Categories = new ObservableCollection<CategoryModel>(categories);

            // With a navigation account, only that account is edited and the selection event is
            // ignored. Otherwise Accounts stays null until the first event arrives, which leaves
            // selection disabled.
            if (NavigationContext.Parameters["Account"] != null)
            {
                Accounts = new List<AccountModel> { NavigationContext.Parameters["Account"] as AccountModel };
                SetSelectedCategoryNames();
            }
            else
                _eventAggregator.GetEvent<AccountsSelectionChangedEvent>().Subscribe(AccountsSelectionChangedEvent_Handler);

            SetCategorySelectionStatus();
            SetSelectedCategoryNames();
        }

        protected override void Unloaded()
        {
            // Unsubscribing on unload stops a view that is no longer shown from reacting to
            // selection changes.
            _eventAggregator.GetEvent<AccountsSelectionChangedEvent>().Unsubscribe(AccountsSelectionChangedEvent_Handler);
        }

        private async void CategorySelectionChanged_Handler(CategoryModel category)
        {
            if (category == null)
                return;

            // Each account's membership is made to match the category's new IsSelected: it is
            // removed when cleared and present, and added when set and absent, so repeated toggles
            // never add a duplicate.
            foreach (var account in Accounts)
            {
                if (!category.IsSelected && account.Categories.Contains(category))
                    account.Categories.Remove(category);

                else if (category.IsSelected && !account.Categories.Contains(category))
                    account.Categories.Add(category);
            }

            // All affected accounts are saved in one call before the summary is recomputed.
            await _accountsRepository.AddOrUpdate(Accounts.ToArray());
            SetSelectedCategoryNames();
        }

        private async void AddCategory()
        {
            // The new id is the largest existing id plus one: ids 1, 2 and 3 give 4, and an empty
            // list gives 1.
            var category = new CategoryModel { Name = CategoryName, Id = _categories.Select(e => e.Id).DefaultIfEmpty().Max() + 1 };
            // A name already held is refused: an error dialog is shown and nothing is stored.
            if (Categories.Any(iCategory => iCategory.Name == category.Name))
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "A category with this name already exist");
                return;
            }

            await _categoriesRepository.AddOrUpdate(category);
            Categories.Add(category);
            // Clearing the name also disables AddCategoryCommand through its observed predicate.
            CategoryName = string.Empty;
            SetSelectedCategoryNames();
        }

        private void ShowCategories()
        {
            IsPopupOpen = !IsPopupOpen;
        }

        private async void RemoveCategory(CategoryModel category)
        {
            // The category is removed from the repository first, then from the displayed list only
            // if it is there.
            await _categoriesRepository.Remove(category);

            if (Categories.Contains(category))
                Categories.Remove(category);

            SetSelectedCategoryNames();
        }

        private void AccountsSelectionChangedEvent_Handler(List<AccountModel> selectedAccounts)
        {
            // ToList copies the event's list, so later changes to the publisher's list do not
            // alter Accounts. The new reference also re-checks ClearAccountCategoriesCommand.
            Accounts = selectedAccounts.ToList();
            SetSelectedCategoryNames();
            SetCategorySelectionStatus();
        }

        private void SetSelectedCategoryNames()
        {
            // The command is disabled before IsSelected is rewritten below, so those changes
            // cannot run CategorySelectionChanged_Handler.
            _isCategorySelectionChangedCommandCanExecute = false;
            CategorySelectionChangedCommand.RaiseCanExecuteChanged();

            // With no categories the text reads "No category". With categories but no accounts,
            // every category is unchecked. Both cases return with the selection command still
            // disabled.
            if (Categories == null || !Categories.Any() || Accounts == null || !Accounts.Any())
            {
                if (Categories == null || !Categories.Any())
                {
                    SelectedCategoryNames = "No category";
                    return;
                }

                Categories.ToList().ForEach(category => category.IsSelected = false);
                SelectedCategoryNames = "Not selected any account";
                return;
            }

            SelectedCategoryNames = string.Empty;

            // A category counts as selected only if every account has it. For example, account A
            // with X and Y and account B with Y only give Y checked, X unchecked, and the text
            // "Y". The return in the else branch only leaves the lambda for that one category.
            Categories.ToList().ForEach(category =>
            {
                if (Accounts.All(account => account.Categories.Contains(category)))
                {
                    category.IsSelected = true;
                    SelectedCategoryNames += string.IsNullOrEmpty(SelectedCategoryNames) ? category.Name : ", " + category.Name;
                }

                else
                {
                    category.IsSelected = false;
                    return;
                }

            });

            // This branch is reached when accounts exist but share no category.
            if (string.IsNullOrEmpty(SelectedCategoryNames))
                SelectedCategoryNames = "No category match";

            // The command is re-enabled only after every IsSelected value has been set.
            _isCategorySelectionChangedCommandCanExecute = true;
            CategorySelectionChangedCommand.RaiseCanExecuteChanged();
        }

        private void RenameCategory(CategoryModel category)
        {
            _categoryToRename = category;
            // Copies the current name into CategoryName, the same text that AddCategory reads, and
            // switches the view into rename mode.
            CategoryName = category.Name;
            IsRenamingCategory = true;
        }

        private async void ChangeCategoryName()
        {
            // The name is changed on the category object itself, so the entry already in
            // Categories shows the new name.
            _categoryToRename.Name = CategoryName;

            await _categoriesRepository.AddOrUpdate(_categoryToRename);

            // The event is published before CancelCategoryRenameCommand runs, because cancelling
            // sets _categoryToRename to null.
            _eventAggregator.GetEvent<CategoryNameChangedEvent>().Publish(_categoryToRename);

            CancelCategoryRenameCommand.Execute();
            SetSelectedCategoryNames();
        }

        private void CancelCategoryRename()
        {
            CategoryName = string.Empty;
            _categoryToRename = null;
            IsRenamingCategory = false;
        }

        private void SetCategorySelectionStatus()
        {
            // Category toggles are enabled only when at least one account is being edited.
            IsCategorySelectionEnabled = Accounts != null && Accounts.Any();
        }

        private async void ClearAccountCategories()
        {
            var result = await _dialogCoordinator.ShowMessageAsync(this, "Removing Account(s) Categories", "Are you sure about removing selected account(s) categories?", MessageDialogStyle.AffirmativeAndNegative);

            // Nothing changes unless the user confirms.
            if (result == MessageDialogResult.Affirmative)
            {
                // Every category is removed from each edited account; the accounts are saved
                // together and the summary then reports no match.
                foreach (var account in Accounts)
                    account.Categories.Clear();

                await _accountsRepository.AddOrUpdate(Accounts.ToArray());
                SetSelectedCategoryNames();
            }
        }

        private async void RemoveAllCategories()
        {
            var result = await _dialogCoordinator.ShowMessageAsync(this, "Removing All Categories", "Are you sure about removing all categories?", MessageDialogStyle.AffirmativeAndNegative);

            if (result == MessageDialogResult.Affirmative)
            {
                // Accounts is null when no selection event has arrived yet; in that case only the
                // categories themselves are removed.
                if (Accounts != null)
                {
                    foreach (var account in Accounts)
                        account.Categories.Clear();

                    await _accountsRepository.AddOrUpdate(Accounts.ToArray());
                }

                // Every category is removed from the repository in one call, and then the
                // displayed list is emptied.
                await _categoriesRepository.Remove(Categories.ToArray());
                Categories.Clear();
                SetSelectedCategoryNames();
            }
        }
    }
}
