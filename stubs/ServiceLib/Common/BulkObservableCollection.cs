// Stand-in for the engine library: ServiceLib.Common.BulkObservableCollection<T>, an ObservableCollection that
// takes many items with one change notification.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ServiceLib.Common;

public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        foreach (var i in items) Items.Add(i);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
