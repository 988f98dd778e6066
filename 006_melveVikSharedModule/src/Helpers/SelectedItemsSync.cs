/*
 * Attached property that keeps a list or grid's selected rows and a view model's selection
 * collection the same: SelectedItemsSync.Target="{Binding SelectedAccounts}" on a ListBox or
 * DataGrid. User selection changes are copied into the collection, and the view model's own Add,
 * Remove and Clear on it, and what it holds when bound, are copied back into the control's selection.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace melveVik.SharedModule.Helpers
{
    public static class SelectedItemsSync
    {
        public static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached(
            "Target", typeof(IList), typeof(SelectedItemsSync), new PropertyMetadata(null, Target_Changed));

        private static readonly DependencyProperty HandlerProperty = DependencyProperty.RegisterAttached(
            "Handler", typeof(NotifyCollectionChangedEventHandler), typeof(SelectedItemsSync), new PropertyMetadata(null));

        private static readonly DependencyProperty IsSyncingProperty = DependencyProperty.RegisterAttached(
            "IsSyncing", typeof(bool), typeof(SelectedItemsSync), new PropertyMetadata(false));

        public static IList GetTarget(DependencyObject element) => (IList)element.GetValue(TargetProperty);

        public static void SetTarget(DependencyObject element, IList value) => element.SetValue(TargetProperty, value);

        private static void Target_Changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is not Selector selector)
                return;

            selector.SelectionChanged -= Selector_SelectionChanged;
            selector.SelectionChanged += Selector_SelectionChanged;

            if (e.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= (NotifyCollectionChangedEventHandler)selector.GetValue(HandlerProperty);

            if (e.NewValue is INotifyCollectionChanged newCollection)
            {
                NotifyCollectionChangedEventHandler handler = (_, _) => CopyToControl(selector);
                selector.SetValue(HandlerProperty, handler);
                newCollection.CollectionChanged += handler;
                CopyToControl(selector);
            }
        }

        private static void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selector = (Selector)sender;

            // Selection changes of controls inside the rows bubble up too; only the rows count.
            if (e.OriginalSource != selector || (bool)selector.GetValue(IsSyncingProperty) || GetTarget(selector) is not IList target)
                return;

            selector.SetValue(IsSyncingProperty, true);

            foreach (var item in e.RemovedItems)
                target.Remove(item);

            foreach (var item in e.AddedItems)
                if (!target.Contains(item))
                    target.Add(item);

            selector.SetValue(IsSyncingProperty, false);
        }

        private static void CopyToControl(Selector selector)
        {
            if ((bool)selector.GetValue(IsSyncingProperty) || GetSelectedItems(selector) is not IList selectedItems)
                return;

            selector.SetValue(IsSyncingProperty, true);
            selectedItems.Clear();

            foreach (var item in GetTarget(selector))
                selectedItems.Add(item);

            selector.SetValue(IsSyncingProperty, false);
        }

        private static IList GetSelectedItems(Selector selector) => selector switch
        {
            MultiSelector multiSelector => multiSelector.SelectedItems,
            ListBox listBox => listBox.SelectedItems,
            _ => null
        };
    }
}
