// Stand-in for Prism.Regions (Prism.Wpf): region manager, regions, navigation, journal and
// navigation parameters. Loads no WPF type: a region shows a view through a callback (the
// ContentControl adapter in RegionManager.cs sets the host's Content) and reaches the view's
// DataContext by reflection.
using System.Collections;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Regions
{
    /// <summary>
    /// Prism's IRegionManager also has Uri and callback overloads, RegisterViewWithRegion and
    /// AddToRegion. Only these two navigation calls exist here.
    /// </summary>
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection
    {
        /// <summary>Throws KeyNotFoundException for an unknown name.</summary>
        IRegion this[string regionName] { get; }

        /// <summary>Adds the region; a later region of the same name replaces the earlier one.</summary>
        void Add(IRegion region);
    }

    public interface IRegion
    {
        string Name { get; }

        IRegionNavigationService NavigationService { get; }

        IViewsCollection ActiveViews { get; }
    }

    public interface IViewsCollection : IEnumerable<object>
    {
        bool Contains(object value);
    }

    public interface IRegionNavigationService
    {
        IRegion Region { get; }

        IRegionNavigationJournal Journal { get; }

        event EventHandler<RegionNavigationEventArgs> Navigated;

        void RequestNavigate(string source, NavigationParameters navigationParameters);
    }

    /// <summary>
    /// Prism's journal also has CanGoForward, GoForward, Clear and CurrentEntry. This one can only
    /// go back.
    /// </summary>
    public interface IRegionNavigationJournal
    {
        bool CanGoBack { get; }

        void GoBack();
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    /// <summary>Key/value pairs handed to the navigated view model; the values are the very objects added.</summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        /// <summary>The first value added under the key, or null when there is none.</summary>
        public object this[string key] => _entries.FirstOrDefault(entry => entry.Key == key).Value;

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Uri = uri;
            Parameters = parameters;
        }

        public IRegionNavigationService NavigationService { get; }

        /// <summary>A relative Uri whose ToString() is the navigation source, e.g. "AccountsView".</summary>
        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class RegionNavigationEventArgs : EventArgs
    {
        public RegionNavigationEventArgs(NavigationContext navigationContext)
        {
            NavigationContext = navigationContext;
        }

        public NavigationContext NavigationContext { get; }

        public Uri Uri => NavigationContext.Uri;
    }

    /// <summary>The app-wide region manager (a container singleton).</summary>
    public class DefaultRegionManager : IRegionManager
    {
        private readonly RegionCollection _regions = new();

        public IRegionCollection Regions => _regions;

        public void RequestNavigate(string regionName, string source) => RequestNavigate(regionName, source, new NavigationParameters());

        /// <summary>Does nothing when no region of that name exists.</summary>
        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            if (_regions.ContainsRegionWithName(regionName))
            {
                _regions[regionName].NavigationService.RequestNavigate(source, navigationParameters);
            }
        }

        private sealed class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, IRegion> _regions = new();

            public IRegion this[string regionName]
            {
                get
                {
                    lock (_regions)
                    {
                        return _regions.TryGetValue(regionName, out IRegion region)
                            ? region
                            : throw new KeyNotFoundException($"The region manager does not contain the region '{regionName}'.");
                    }
                }
            }

            public bool ContainsRegionWithName(string regionName)
            {
                lock (_regions)
                {
                    return _regions.ContainsKey(regionName);
                }
            }

            public void Add(IRegion region)
            {
                lock (_regions)
                {
                    _regions[region.Name] = region;
                }
            }
        }
    }

    /// <summary>
    /// A region keeps every view it created, by navigation name, and shows one at a time through
    /// the showView callback.
    /// </summary>
    public class Region : IRegion
    {
        /// <summary>
        /// Every created view stays in this list for the region's lifetime. Prism drops an inactive
        /// view whose IRegionMemberLifetime.KeepAlive is false, which this stub never checks.
        /// </summary>
        private readonly List<(string Name, object View)> _views = new();
        private readonly ViewsCollection _activeViews = new();
        private readonly Action<object> _showView;

        public Region(string name, IContainerProvider container, Action<object> showView)
        {
            Name = name;
            _showView = showView;
            NavigationService = new RegionNavigationService(this, container);
        }

        public string Name { get; }

        public IRegionNavigationService NavigationService { get; }

        public IViewsCollection ActiveViews => _activeViews;

        internal object FindView(string name, NavigationContext context)
        {
            foreach ((string viewName, object view) in _views)
            {
                if (viewName != name)
                {
                    continue;
                }

                bool isTarget = true;
                MvvmHelpers.ViewAndViewModelAction<INavigationAware>(view, aware => isTarget &= aware.IsNavigationTarget(context));
                if (isTarget)
                {
                    return view;
                }
            }

            return null;
        }

        internal void AddView(string name, object view) => _views.Add((name, view));

        internal void Activate(object view)
        {
            _activeViews.Items.Clear();
            _activeViews.Items.Add(view);
            _showView(view);
        }

        private sealed class ViewsCollection : IViewsCollection
        {
            public List<object> Items { get; } = new();

            public bool Contains(object value) => Items.Contains(value);

            public IEnumerator<object> GetEnumerator() => Items.ToList().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    internal sealed class RegionNavigationService : IRegionNavigationService
    {
        private readonly Region _region;
        private readonly IContainerProvider _container;
        private readonly RegionNavigationJournal _journal;

        public RegionNavigationService(Region region, IContainerProvider container)
        {
            _region = region;
            _container = container;
            _journal = new RegionNavigationJournal(this);
        }

        public IRegion Region => _region;

        public IRegionNavigationJournal Journal => _journal;

        public event EventHandler<RegionNavigationEventArgs> Navigated;

        /// <summary>
        /// Prism's RequestNavigate catches a failed navigation and reports it through
        /// NavigationFailed and the callback. Here any exception, such as one for an unregistered
        /// view name, reaches the caller.
        /// </summary>
        public void RequestNavigate(string source, NavigationParameters navigationParameters) =>
            Navigate(source, navigationParameters ?? new NavigationParameters(), true);

        /// <summary>
        /// Reuses a kept view of that name (unless its INavigationAware view or view model declines),
        /// else resolves the registered view and wires its view model by naming convention. The old
        /// view model gets OnNavigatedFrom and the new one OnNavigatedTo before the view is shown.
        /// </summary>
        internal void Navigate(string source, NavigationParameters parameters, bool addToJournal)
        {
            // Prism splits a query such as "?id=1" off the source into the parameters and looks up
            // only the view name. Here the whole source string is the view name, and no
            // IConfirmNavigationRequest is consulted before leaving the active view.
            var context = new NavigationContext(this, new Uri(source, UriKind.RelativeOrAbsolute), parameters);
            object view = _region.FindView(source, context);
            if (view == null)
            {
                view = _container.Resolve(typeof(object), source);
                MvvmHelpers.AutowireViewModel(view, _container);
                _region.AddView(source, view);
            }

            foreach (object activeView in _region.ActiveViews)
            {
                MvvmHelpers.ViewAndViewModelAction<INavigationAware>(activeView, aware => aware.OnNavigatedFrom(context));
            }

            // Prism calls OnNavigatedFrom before loading the target view, and calls OnNavigatedTo
            // only after activating it and recording the journal entry. Here OnNavigatedTo runs
            // before the view is shown.
            MvvmHelpers.ViewAndViewModelAction<INavigationAware>(view, aware => aware.OnNavigatedTo(context));
            _region.Activate(view);
            if (addToJournal)
            {
                _journal.Record(source, parameters);
            }

            Navigated?.Invoke(this, new RegionNavigationEventArgs(context));
        }
    }

    internal sealed class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly RegionNavigationService _navigationService;
        private readonly List<(string Source, NavigationParameters Parameters)> _entries = new();
        private int _current = -1;

        public RegionNavigationJournal(RegionNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public bool CanGoBack => _current > 0;

        /// <summary>Re-navigates to the previous entry with its original parameters; no-op at the start.</summary>
        public void GoBack()
        {
            if (!CanGoBack)
            {
                return;
            }

            _current--;
            try
            {
                _navigationService.Navigate(_entries[_current].Source, _entries[_current].Parameters, false);
            }
            catch
            {
                _current++;
                throw;
            }
        }

        internal void Record(string source, NavigationParameters parameters)
        {
            _entries.RemoveRange(_current + 1, _entries.Count - _current - 1);
            _entries.Add((source, parameters));
            _current = _entries.Count - 1;
        }
    }
}
