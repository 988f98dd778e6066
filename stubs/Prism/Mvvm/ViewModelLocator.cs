// Stand-in for Prism.Mvvm.ViewModelLocator (Prism.Wpf): the AutoWireViewModel attached property.
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

        /// <summary>
        /// When set to true, sets the DataContext to the view model found by naming convention,
        /// resolved from the container, unless a DataContext was set on the view itself.
        /// </summary>
        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && d is FrameworkElement view && ContainerLocator.Container != null &&
                view.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
            {
                object viewModel = ViewModelLocationProvider.CreateViewModel(view.GetType(), ContainerLocator.Container);
                if (viewModel != null)
                {
                    view.DataContext = viewModel;
                }
            }
        }
    }
}
