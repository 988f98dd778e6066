/*
 * Base of every view model. Property change notification comes from Prism's BindableBase. As a
 * navigation target the view model keeps the context of its latest navigation, which is set
 * before the view's Loaded event reaches Loaded(). Loaded() and Unloaded() are called by
 * ViewEvents.Lifetime from the view's Loaded and Unloaded events.
 */
using Prism.Mvvm;
using Prism.Regions;

namespace melveVik.SharedModule.Helpers
{
    public abstract class ViewModelBase : BindableBase, INavigationAware
    {
        protected NavigationContext NavigationContext { get; private set; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            NavigationContext = navigationContext;
        }

        /// <summary>
        /// True keeps one view and view model per view type in a region, so navigating back to a
        /// view reuses it.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        protected virtual void Loaded()
        {
        }

        protected virtual void Unloaded()
        {
        }

        internal void RaiseLoaded()
        {
            Loaded();
        }

        internal void RaiseUnloaded()
        {
            Unloaded();
        }
    }
}
