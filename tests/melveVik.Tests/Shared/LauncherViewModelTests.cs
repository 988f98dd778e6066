/*
 * The launcher page navigates the main content region to the chosen entry's view with the entry's
 * parameters, through the Prism stand-in's real region navigation.
 */
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using melveVik.SharedModule.Templates.ViewModels;
using Prism.Ioc;
using Prism.Regions;
using Xunit;

namespace melveVik.Tests.Shared;

public class LauncherViewModelTests
{
    /// <summary>
    /// Records the context it was navigated with, so the test can read the URI and parameters that
    /// arrived.
    /// </summary>
    private class TargetViewModel : INavigationAware
    {
        public NavigationContext Context { get; private set; }

        public void OnNavigatedTo(NavigationContext navigationContext) => Context = navigationContext;

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }

    /// <summary>
    /// The test expects navigation to reach the view model held in this DataContext.
    /// </summary>
    private class TargetView
    {
        public object DataContext { get; set; } = new TargetViewModel();
    }

    [Fact]
    public void ChosenItemNavigatesContentRegionToItsDestinationWithItsParameters()
    {
        var container = new PrismContainer();
        // Registers the view under the same name the item uses as its NavigationDestination.
        container.RegisterForNavigation(typeof(TargetView), "LogsView");
        var regionManager = new DefaultRegionManager();
        object shownView = null;
        // The callback captures whichever view the region shows.
        regionManager.Regions.Add(new Region("Main.ContentRegion", container, view => shownView = view));

        var itemParameters = new NavigationParameters { { "Account", 42L } };
        var launcher = new LauncherViewModel(regionManager);
        // The launcher receives its entries and menu text as navigation parameters.
        launcher.OnNavigatedTo(new NavigationContext(null, new Uri("LauncherView", UriKind.Relative), new NavigationParameters
        {
            { "Items", new SettingsLauncherItemsCollection { new NavigationItemModel { Text = "Logs", NavigationDestination = "LogsView", Parameters = itemParameters } } },
            { "MenuText", "Settings" }
        }));

        launcher.NavigateCommand.Execute(launcher.Items[0]);

        var targetView = Assert.IsType<TargetView>(shownView);
        NavigationContext context = ((TargetViewModel)targetView.DataContext).Context;
        Assert.Equal("LogsView", context.Uri.ToString());
        // Same checks identity: the item's own parameters object must arrive, not a copy.
        Assert.Same(itemParameters, context.Parameters);
    }
}
