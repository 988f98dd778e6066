/*
 * Attached properties that connect views to their view models without code-behind.
 * Lifetime="True" on a view root calls Loaded() and Unloaded() of the DataContext ViewModelBase on
 * the view's Loaded and Unloaded events. Event="SelectionChanged" with Command="{Binding X}" runs
 * the command when the element raises that event, if the command can execute. Its parameter is
 * CommandParameter when that is set, else the element's SelectedItem when it has one, else null.
 * Bubbling events count only when the element itself raised them.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace melveVik.SharedModule.Helpers
{
    public static class ViewEvents
    {
        public static readonly DependencyProperty LifetimeProperty = DependencyProperty.RegisterAttached(
            "Lifetime", typeof(bool), typeof(ViewEvents), new PropertyMetadata(false, Lifetime_Changed));

        public static readonly DependencyProperty EventProperty = DependencyProperty.RegisterAttached(
            "Event", typeof(string), typeof(ViewEvents), new PropertyMetadata(null, Event_Changed));

        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(ViewEvents), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.RegisterAttached(
            "CommandParameter", typeof(object), typeof(ViewEvents), new PropertyMetadata(null));

        private static readonly MethodInfo EventHandlerMethod =
            typeof(ViewEvents).GetMethod(nameof(Element_Event), BindingFlags.NonPublic | BindingFlags.Static);

        public static bool GetLifetime(DependencyObject element) => (bool)element.GetValue(LifetimeProperty);

        public static void SetLifetime(DependencyObject element, bool value) => element.SetValue(LifetimeProperty, value);

        public static string GetEvent(DependencyObject element) => (string)element.GetValue(EventProperty);

        public static void SetEvent(DependencyObject element, string value) => element.SetValue(EventProperty, value);

        public static ICommand GetCommand(DependencyObject element) => (ICommand)element.GetValue(CommandProperty);

        public static void SetCommand(DependencyObject element, ICommand value) => element.SetValue(CommandProperty, value);

        public static object GetCommandParameter(DependencyObject element) => element.GetValue(CommandParameterProperty);

        public static void SetCommandParameter(DependencyObject element, object value) => element.SetValue(CommandParameterProperty, value);

        private static void Lifetime_Changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is not FrameworkElement view)
            {
                return;
            }

            view.Loaded -= View_Loaded;
            view.Unloaded -= View_Unloaded;
            if ((bool)e.NewValue)
            {
                view.Loaded += View_Loaded;
                view.Unloaded += View_Unloaded;
            }
        }

        private static void View_Loaded(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as ViewModelBase)?.RaiseLoaded();
        }

        private static void View_Unloaded(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as ViewModelBase)?.RaiseUnloaded();
        }

        /// <summary>
        /// Hooks the named CLR event of the element (routed events have CLR wrappers) to one static
        /// handler; the element itself is the sender.
        /// </summary>
        private static void Event_Changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is string oldName)
            {
                EventInfo oldEvent = element.GetType().GetEvent(oldName);
                oldEvent?.RemoveEventHandler(element, Delegate.CreateDelegate(oldEvent.EventHandlerType, EventHandlerMethod));
            }

            if (e.NewValue is string newName)
            {
                EventInfo newEvent = element.GetType().GetEvent(newName)
                    ?? throw new ArgumentException($"{element.GetType().Name} has no event named {newName}");
                newEvent.AddEventHandler(element, Delegate.CreateDelegate(newEvent.EventHandlerType, EventHandlerMethod));
            }
        }

        private static void Element_Event(object sender, EventArgs e)
        {
            if (sender is not DependencyObject element || GetCommand(element) is not ICommand command)
            {
                return;
            }

            // A bubbling event raised by a nested element (a ComboBox inside a DataGrid row, say)
            // is not this element's own event.
            if (e is RoutedEventArgs routed && routed.RoutedEvent?.RoutingStrategy == RoutingStrategy.Bubble &&
                !ReferenceEquals(routed.OriginalSource, element))
            {
                return;
            }

            object parameter = element.ReadLocalValue(CommandParameterProperty) != DependencyProperty.UnsetValue
                ? GetCommandParameter(element)
                : element.GetType().GetProperty("SelectedItem")?.GetValue(element);

            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
