// Stand-in for Prism.Mvvm.ViewModelLocationProvider (Prism.Core): finds a view's view model by
// registration or by naming convention and builds it from the container. Loads no WPF type.
using Prism.Ioc;

namespace Prism.Mvvm
{
    internal static class ViewModelLocationProvider
    {
        private static readonly Dictionary<Type, Type> _registered = new();

        public static void Register(Type viewType, Type viewModelType)
        {
            lock (_registered)
            {
                _registered[viewType] = viewModelType;
            }
        }

        /// <summary>
        /// The registered type, else X.Views.FooView -> X.ViewModels.FooViewModel in the view's
        /// assembly (a name not ending in "View" gets "ViewModel" appended); null when none exists.
        /// </summary>
        public static Type GetViewModelType(Type viewType)
        {
            lock (_registered)
            {
                if (_registered.TryGetValue(viewType, out Type registered))
                {
                    return registered;
                }
            }

            string viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            string suffix = viewName.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewName + suffix);
        }

        public static object CreateViewModel(Type viewType, IContainerProvider container)
        {
            Type viewModelType = GetViewModelType(viewType);
            return viewModelType == null ? null : container.Resolve(viewModelType);
        }
    }
}
