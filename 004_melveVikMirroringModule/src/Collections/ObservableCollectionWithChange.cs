/*
 * Replaces all of a collection's items in one call and then raises a single OnChanged
 * notification.
 */
using System.Collections.ObjectModel;

namespace melveVik.MirroringModule.Collections;

public delegate void ObservableCollectionChanged(object sender);

public class ObservableCollectionWithChange<T> : ObservableCollection<T>
{
    public event ObservableCollectionChanged? OnChanged;

    public void Change(IEnumerable<T> items)
    {
        Clear();

        this.AddRange(items);

        // This is raised after the clear and the adds, so handlers see only the new items.
        OnChanged?.Invoke(this);
    }
}
