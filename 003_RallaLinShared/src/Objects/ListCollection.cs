/*
 * Keeps items in three synchronized views: a dictionary keyed by an identity, an
 * AsyncObservableCollection, and a BindingList mirrored from the observable collection's change
 * events. Callers go through Add, Remove and Clear. The CollectionChanged handler copies additions
 * and removals into BindingItems. Any change, including a property change on a NotifyingObject
 * item, raises PropertyChanged for ObservableItems.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using RallaLin.Shared.Objects;

namespace RallaLin.Shared.Objects
{
    public class ListCollection<T1, T2> : NotifyingObject
    {
        public BoolWrapper IntialLoadDone { get; set; } = new BoolWrapper(false, false);
        public Dictionary<T1, List<T2>> SubCategory1 { get; set; } = new Dictionary<T1, List<T2>>();
        public Dictionary<T1, List<T2>> SubCategory2 { get; set; } = new Dictionary<T1, List<T2>>();
        public Dictionary<T1, T2> IndexedItems { get; set; } = new Dictionary<T1, T2>();
        public BindingList<T2> BindingItems = new BindingList<T2>();
        public AsyncObservableCollection<T2> ObservableItems { get; set; } = new AsyncObservableCollection<T2>();

        public ListCollection(bool alwaysNotifyOnLoad = false)
        {
            ObservableItems.CollectionChanged += ObservableItems_CollectionChanged;
            IntialLoadDone.AlwaysNotify = alwaysNotifyOnLoad;
        }

        /// <summary>
        /// Only Add, Remove and Reset are mirrored. Reset refreshes BindingItems without emptying
        /// it.
        /// </summary>
        private void ObservableItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add) {
                foreach (T2 newItem in e.NewItems)
                    BindingItems.Add(newItem);
            }
            if (e.Action == NotifyCollectionChangedAction.Remove) {
                foreach (T2 oldItem in e.OldItems)
                    BindingItems.Remove(oldItem);
            }
            if (e.Action == NotifyCollectionChangedAction.Reset) {
                BindingItems.ResetBindings();
            }

            OnPropertyChanged(nameof(ObservableItems));
        }

        /// <summary>
        /// An existing identity keeps its first item, and an item already in the collection is not
        /// added twice. The two checks are independent, so one view can gain an entry while the
        /// other does not.
        /// </summary>
        public void Add(T1 identity, T2 item)
        {
            if (!IndexedItems.ContainsKey(identity)) {
                IndexedItems.Add(identity, item);
            }
            if (!ObservableItems.Contains(item)) {
                ObservableItems.Add(item);
                if (item is NotifyingObject no) {
                    no.PropertyChanged += ListCollection_PropertyChanged;
                }
            }
        }

        private void ListCollection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ObservableItems));
        }

        public void Clear()
        {
            // Former items stop notifying this collection, as in Remove.
            foreach (T2 item in ObservableItems) {
                if (item is NotifyingObject no) {
                    no.PropertyChanged -= ListCollection_PropertyChanged;
                }
            }
            ObservableItems.Clear();
            IndexedItems.Clear();
            // Empties the binding list explicitly, because the change handler does not remove
            // items on Reset.
            BindingItems.Clear();
        }

        /// <summary>
        /// Removing from ObservableItems triggers the handler, which removes the item from
        /// BindingItems too.
        /// </summary>
        public void Remove(T1 identity, T2 item)
        {
            if (IndexedItems.ContainsKey(identity)) {
                IndexedItems.Remove(identity);
            }
            if (ObservableItems.Contains(item)) {
                ObservableItems.Remove(item);
                if (item is NotifyingObject no) {
                    no.PropertyChanged -= ListCollection_PropertyChanged;
                }
            }
        }

        public bool Contains(T1 identity)
        {
            return IndexedItems.ContainsKey(identity);
        }

        public bool Contains(T2 item)
        {
            return ObservableItems.Contains(item);
        }

    }
}
