/*
 * Keeps a multi-selection ListBox and a view-model list in step: items the user selects or
 * deselects are added to or removed from the bound list, and changes made to the list from code
 * (filled on load, cleared on unload) are shown as the ListBox selection.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace melveVik.Shell.Helpers;

public static class ListBoxSelectedItems
{
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.RegisterAttached(
        "Items", typeof(IList), typeof(ListBoxSelectedItems), new PropertyMetadata(null, OnItemsChanged));

    private static bool _syncing;

    public static IList GetItems(DependencyObject element) => (IList)element.GetValue(ItemsProperty);

    public static void SetItems(DependencyObject element, IList value) => element.SetValue(ItemsProperty, value);

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListBox listBox)
        {
            return;
        }

        NotifyCollectionChangedEventHandler collectionHandler = (_, _) => ShowList(listBox);
        listBox.SelectionChanged -= ListBox_SelectionChanged;
        listBox.SelectionChanged += ListBox_SelectionChanged;
        if (e.NewValue is INotifyCollectionChanged observable)
        {
            observable.CollectionChanged += collectionHandler;
        }

        ShowList(listBox);
    }

    private static void ShowList(ListBox listBox)
    {
        if (_syncing)
        {
            return;
        }

        _syncing = true;
        try
        {
            listBox.SelectedItems.Clear();
            foreach (var item in GetItems(listBox) ?? new ArrayList())
            {
                listBox.SelectedItems.Add(item);
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    private static void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var list = GetItems((ListBox)sender);
        if (_syncing || list == null)
        {
            return;
        }

        _syncing = true;
        try
        {
            foreach (var item in e.RemovedItems)
            {
                list.Remove(item);
            }

            foreach (var item in e.AddedItems)
            {
                if (!list.Contains(item))
                {
                    list.Add(item);
                }
            }
        }
        finally
        {
            _syncing = false;
        }
    }
}
