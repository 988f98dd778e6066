// Stand-in for Prism.Common (Prism.Core / Prism.Wpf) helpers. Reaches a view's DataContext by
// reflection, so the region navigation code loads no WPF type of its own.
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Common
{
    internal static class MvvmHelpers
    {
        public static object GetDataContext(object view) =>
            view.GetType().GetProperty("DataContext")?.GetValue(view);

        /// <summary>Sets the view model found by ViewModelLocationProvider unless the view already has a DataContext.</summary>
        public static void AutowireViewModel(object view, IContainerProvider container)
        {
            var property = view.GetType().GetProperty("DataContext");
            if (property == null || property.GetValue(view) != null)
            {
                return;
            }

            object viewModel = ViewModelLocationProvider.CreateViewModel(view.GetType(), container);
            if (viewModel != null)
            {
                property.SetValue(view, viewModel);
            }
        }

        /// <summary>Calls the action on the view and on its DataContext where they implement T.</summary>
        public static void ViewAndViewModelAction<T>(object view, Action<T> action) where T : class
        {
            if (view is T viewAsT)
            {
                action(viewAsT);
            }

            if (GetDataContext(view) is T viewModelAsT && !ReferenceEquals(viewModelAsT, view))
            {
                action(viewModelAsT);
            }
        }
    }
}
