/*
 * Drives the main window. It fills the two menus, navigates "Main.ContentRegion" when a menu item
 * is chosen, and keeps the menu selection in step with whatever view that region shows. The
 * region's Navigated event is the single place where the current navigation context is stored.
 * That context feeds both back navigation through the region journal and the matching of menu
 * items to views. The window also opens the data folder and documentation, and shows the About
 * view. Reporting logs zips the Logs folder next to itself, emails the archive to the support
 * address with the user's address attached, and then deletes it.
 */
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using melveVik.Shell.Models;
using melveVik.Shell.Properties;
using melveVik.Shell.Utils;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;
using NLog;

namespace melveVik.Shell.ViewModels;

public class ShellViewModel : ViewModelBase
{
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly MenuItemsCollection _menuItemsCollection;
    private readonly IRegionManager _regionManager;
    private readonly AppInfoModel _infoModel;
    private readonly ReportEmailModel _reportEmail;
    private readonly AppData _appData;
    private NavigationItemModel _selectedMenuItem;
    private NavigationItemModel _selectedOptionsMenuItem;
    /// <summary>
    /// Starts true so menu clicks navigate, and it is only turned off briefly while the selection
    /// is synced after a navigation.
    /// </summary>
    private bool _menuItemCanExecute = true;

    private string _title;
    private ObservableCollection<NavigationItemModel> _mainMenuItems;
    private ObservableCollection<NavigationItemModel> _optionsMenuItems;
    private NavigationContext _contentRegionNavigationContext;

    public ShellViewModel(MenuItemsCollection menuItemsCollection, CustomDialogCoordinator dialogCoordinator, IRegionManager regionManager,
        AppInfoModel infoModel, ReportEmailModel reportEmail, AppData appData)
    {
        _menuItemsCollection = menuItemsCollection;
        _dialogCoordinator = dialogCoordinator;
        _regionManager = regionManager;
        _infoModel = infoModel;
        _reportEmail = reportEmail;
        _appData = appData;

        GoBackCommand = new DelegateCommand(GoBack, CanGoBack);
        MenuItemCommand = new DelegateCommand<object>(MenuItemExecute).ObservesCanExecute(() => MenuItemCanExecute);
        OpenDocumentationCommand = new DelegateCommand(OpenDocumentation);
        AboutCommand = new DelegateCommand(About);
        ReportLogsCommand = new DelegateCommand(ReportLogs);
        OpenDataFolderCommand = new DelegateCommand(OpenDataFolder);

        // The window title combines the app name and version, for example "Name 1.2".
        Title = $"{_infoModel.Name} {_infoModel.Version}";

        _dialogCoordinator.SetShellContext(this);
    }

    protected override void Loaded()
    {
        // Seeds the context with the shell's own context, so CanGoBack has a journal to query
        // before the first region navigation.
        _contentRegionNavigationContext = NavigationContext;
        _regionManager.Regions["Main.ContentRegion"].NavigationService.Navigated += ContentRegion_Navigated;

        MainMenuItems = _menuItemsCollection.MainItems;
        OptionsMenuItems = _menuItemsCollection.OptionItems;

        // Selects the main menu entry whose text is "Home", ignoring case, or none if no entry has
        // that text.
        SelectedMenuItem = MainMenuItems.FirstOrDefault(iItem => iItem.Text.Equals("Home", StringComparison.OrdinalIgnoreCase));
    }

    public DelegateCommand OpenDocumentationCommand { get; }

    public DelegateCommand GoBackCommand { get; }

    public DelegateCommand<object> MenuItemCommand { get; }

    public DelegateCommand AboutCommand { get; }

    public DelegateCommand ReportLogsCommand { get; }

    public DelegateCommand OpenDataFolderCommand { get; }

    public ObservableCollection<NavigationItemModel> MainMenuItems
    {
        get => _mainMenuItems;
        set => SetProperty(ref _mainMenuItems, value);
    }

    public ObservableCollection<NavigationItemModel> OptionsMenuItems
    {
        get => _optionsMenuItems;
        set => SetProperty(ref _optionsMenuItems, value);
    }

    public NavigationItemModel SelectedMenuItem
    {
        get => _selectedMenuItem;
        set => SetProperty(ref _selectedMenuItem, value);
    }

    public NavigationItemModel SelectedOptionsMenuItem
    {
        get => _selectedOptionsMenuItem;
        set => SetProperty(ref _selectedOptionsMenuItem, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool MenuItemCanExecute
    {
        get => _menuItemCanExecute;
        set => SetProperty(ref _menuItemCanExecute, value);
    }

    private void ContentRegion_Navigated(object sender, RegionNavigationEventArgs e)
    {
        if (e.NavigationContext == null)
        {
            return;
        }

        // Only reacts when the navigation happened in the content region, checked by whether that
        // region's active views overlap those of the navigated region.
        if (_regionManager.Regions["Main.ContentRegion"].ActiveViews.Any(viewObj => e.NavigationContext.NavigationService.Region.ActiveViews.Contains(viewObj)))
        {
            _contentRegionNavigationContext = e.NavigationContext;
            // While false, MenuItemCommand reports it cannot execute, so the selection changes
            // below cannot start a new navigation. The finally block turns it back on even if
            // matching throws.
            MenuItemCanExecute = false;
            try
            {
                SelectedMenuItem = MainMenuItems.FirstOrDefault(item => IsViewRelatedToMenuItem(item));
                SelectedOptionsMenuItem = OptionsMenuItems.FirstOrDefault(item => IsViewRelatedToMenuItem(item));
            }
            finally
            {
                MenuItemCanExecute = true;
            }
        }

        // Raised on every navigation, including ones in other regions, so the Back button's
        // enabled state follows the journal.
        GoBackCommand.RaiseCanExecuteChanged();
    }

    private void OpenDataFolder()
    {
        Process.Start(new ProcessStartInfo(_appData.DirectoryPath)
        {
            UseShellExecute = true
        });
    }

    private async void ReportLogs()
    {
        var logsDirectory = new DirectoryInfo(_appData.GetPath("Logs"));
        if (!logsDirectory.Exists)
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "Log folder is not created yet and it means there is no log file to report",
                MessageDialogStyle.Affirmative, new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
            return;
        }

        // The archive is written to the parent folder so that the zip is never inside the folder
        // being compressed.
        if (logsDirectory.Parent == null)
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "Log folder has invalid path", MessageDialogStyle.Affirmative,
                new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
            return;
        }

        // Returns without doing anything when the user cancels or leaves the address empty.
        var userEmail = await _dialogCoordinator.ShowEmailInputAsync(this);
        if (string.IsNullOrEmpty(userEmail))
        {
            return;
        }

        var dialogController = await _dialogCoordinator.ShowProgressAsync(this, "Reporting Logs", "Sending data, please wait...", false,
            new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
        var archiveFilePath = Path.Combine(logsDirectory.Parent.FullName, "logs.zip");
        try
        {
            // Removes any logs.zip left behind by an earlier attempt, because CreateFromDirectory
            // fails if the target file already exists.
            if (File.Exists(archiveFilePath))
            {
                File.Delete(archiveFilePath);
            }

            // NLog needs some buffer time to flush its logs
            await Task.Delay(TimeSpan.FromSeconds(5));
            LogManager.Flush();
            // Together with the wait before the flush, this delays the report by 20 seconds before
            // the folder is compressed.
            await Task.Delay(TimeSpan.FromSeconds(15));

            // Passing true for the base directory puts every entry under the folder's own name
            // inside the archive.
            ZipFile.CreateFromDirectory(logsDirectory.FullName, archiveFilePath, CompressionLevel.Fastest, true);

            var subject = $"Logs Report";
            var body = $"The user logs folder content is zipped and attached to this email.";
            await EmailSender.Send(subject, body, userEmail, _reportEmail.Address, _reportEmail, _infoModel, new[] { archiveFilePath });
        }
        catch (Exception exception)
        {
            // A failed send is shown in place of the success message below.
            await dialogController.CloseAsync();
            await _dialogCoordinator.ShowMessageAsync(this, "Error", $"The logs could not be sent: {exception.Message}", MessageDialogStyle.Affirmative,
                new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
            return;
        }
        finally
        {
            // Deletes the archive and closes the progress dialog on both success and failure.
            if (File.Exists(archiveFilePath))
            {
                File.Delete(archiveFilePath);
            }

            if (dialogController.IsOpen)
            {
                await dialogController.CloseAsync();
            }
        }

        await _dialogCoordinator.ShowMessageAsync(this, "Logs Sent", "The logs folder content has been sent successfully", MessageDialogStyle.Affirmative,
            new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
    }

    private void GoBack()
    {
        _contentRegionNavigationContext?.NavigationService.Journal.GoBack();
    }

    private bool CanGoBack()
    {
        return _contentRegionNavigationContext != null && _contentRegionNavigationContext.NavigationService.Journal.CanGoBack;
    }

    private void MenuItemExecute(object selectedItem)
    {
        if (selectedItem is not NavigationItemModel menuItem)
        {
            return;
        }

        _regionManager.RequestNavigate("Main.ContentRegion", menuItem.NavigationDestination, menuItem.Parameters);
    }

    private void OpenDocumentation()
    {
        WebUrlOpener.Open(_infoModel.DocumentationUrl);
    }

    private void About()
    {
        _regionManager.RequestNavigate("Main.ContentRegion", "AboutView");
    }

    private bool IsViewRelatedToMenuItem(NavigationItemModel menuItem)
    {
        // Matching relies on _contentRegionNavigationContext, which must already be set.
        // ContentRegion_Navigated assigns it before calling this.
        var currentViewPath = _contentRegionNavigationContext.Uri.ToString();
        // Because && binds tighter than ||, an item matches in two cases. In the first, its
        // destination equals the current view and the "MenuText" parameter is absent or equals the
        // item's text. In the second, the view is one of its ChildViews. For example, two items
        // sharing one destination are told apart by MenuText, and when MenuText is missing both
        // match and FirstOrDefault picks the first.
        return menuItem.NavigationDestination.Equals(currentViewPath, StringComparison.OrdinalIgnoreCase) &&
               (_contentRegionNavigationContext.Parameters == null || _contentRegionNavigationContext.Parameters["MenuText"] == null ||
                _contentRegionNavigationContext.Parameters["MenuText"].ToString().Equals(menuItem.Text, StringComparison.OrdinalIgnoreCase)) ||
               menuItem.ChildViews != null && menuItem.ChildViews.Contains(currentViewPath, StringComparer.OrdinalIgnoreCase);
    }
}
