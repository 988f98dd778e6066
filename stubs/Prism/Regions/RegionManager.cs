// Stand-in for Prism.Regions.RegionManager's attached properties (Prism.Wpf) and its
// ContentControl region adapter. This is the only WPF part of the region code.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prism.Ioc;

namespace Prism.Regions
{
    public static class RegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

        public static string GetRegionName(DependencyObject regionTarget) => (string)regionTarget.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject regionTarget, string regionName) =>
            regionTarget.SetValue(RegionNameProperty, regionName);

        public static IRegionManager GetRegionManager(DependencyObject target) => (IRegionManager)target.GetValue(RegionManagerProperty);

        public static void SetRegionManager(DependencyObject target, IRegionManager value) => target.SetValue(RegionManagerProperty, value);

        /// <summary>
        /// Registers a region for the ContentControl at once, with the manager set on it or an
        /// ancestor, else with the application's IRegionManager singleton. A region with the same
        /// name replaces the earlier one.
        /// </summary>
        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not string regionName || ContainerLocator.Container == null)
            {
                return;
            }

            if (d is not ContentControl host)
            {
                throw new InvalidOperationException($"Region '{regionName}' must be hosted by a ContentControl, not {d.GetType().Name}.");
            }

            IRegionManager regionManager = FindRegionManager(host) ?? ContainerLocator.Container.Resolve<IRegionManager>();
            regionManager.Regions.Add(new Region(regionName, ContainerLocator.Container, view => host.Content = view));
        }

        private static IRegionManager FindRegionManager(DependencyObject element)
        {
            while (element != null)
            {
                if (GetRegionManager(element) is IRegionManager regionManager)
                {
                    return regionManager;
                }

                element = LogicalTreeHelper.GetParent(element) ??
                          (element is Visual ? VisualTreeHelper.GetParent(element) : null);
            }

            return null;
        }
    }
}
