/*
 * The shell's menus and back button: choosing a menu item navigates the content region, the menu
 * selection follows whatever the region shows, and back returns to the previous view. The region is
 * the stand-in Prism region with no control attached, so no WPF type is loaded.
 */
using System.Reflection;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using melveVik.Shell.Models;
using melveVik.Shell.ViewModels;
using NetUtility;
using Prism.Ioc;
using Prism.Regions;
using Xunit;

namespace melveVik.Tests.Shell;

public class ShellNavigationTests
{
    public class LauncherPage
    {
    }

    public class LogsPage
    {
    }

    [Fact]
    public void MenuSelectionFollowsNavigationAndBack()
    {
        var container = new PrismContainer();
        container.RegisterForNavigation(typeof(LauncherPage), "LauncherView");
        container.RegisterForNavigation(typeof(LogsPage), "LogsView");
        var regionManager = new DefaultRegionManager();
        regionManager.Regions.Add(new Region("Main.ContentRegion", container, _ => { }));

        var home = new NavigationItemModel { Text = "Home", NavigationDestination = "LauncherView", Parameters = new NavigationParameters { { "MenuText", "Home" } } };
        var settings = new NavigationItemModel { Text = "Settings", NavigationDestination = "LauncherView", Parameters = new NavigationParameters { { "MenuText", "Settings" } }, ChildViews = new[] { "LogsView" } };
        var menus = new MenuItemsCollection();
        menus.MainItems.Add(home);
        menus.OptionItems.Add(settings);
        var shell = new ShellViewModel(menus, new CustomDialogCoordinator(), regionManager,
            new AppInfoModel { Name = "melveVik", Version = "1.0" }, new ReportEmailModel(), null);
        typeof(ShellViewModel).GetMethod("Loaded", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(shell, null);

        Assert.Equal("melveVik 1.0", shell.Title);
        Assert.Same(home, shell.SelectedMenuItem);
        Assert.False(shell.GoBackCommand.CanExecute());

        shell.MenuItemCommand.Execute(home);
        shell.MenuItemCommand.Execute(settings);
        Assert.Null(shell.SelectedMenuItem);
        Assert.Same(settings, shell.SelectedOptionsMenuItem);

        // A child view of an entry keeps that entry selected.
        regionManager.RequestNavigate("Main.ContentRegion", "LogsView");
        Assert.Same(settings, shell.SelectedOptionsMenuItem);

        shell.GoBackCommand.Execute();
        shell.GoBackCommand.Execute();
        Assert.Same(home, shell.SelectedMenuItem);
        Assert.Null(shell.SelectedOptionsMenuItem);
        Assert.False(shell.GoBackCommand.CanExecute());
    }
}
