/*
 * Keeps key/value pairs sorted by key in a wrapped SortedList. After each change made through this
 * class, it raises CollectionChanged with the pair and its sorted index, then raises the same
 * change for the value alone on a read-only values view that reads the same SortedList. Mutators
 * first check a counter that is raised while those events run, so a handler that tries to change
 * the collection gets an InvalidOperationException while the other listeners are still being told
 * about the earlier change. Count property notifications follow the collection events for adds,
 * removals and clears, but not for replacements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// A dictionary of values that raises change notification events, with list sorted by their keys.
    /// </summary>
    /// <remarks>
    /// Similar to SortedList, but raises notification when changed.
    /// </remarks>
    [DebuggerDisplay("Count = {Count}")]
    [DebuggerTypeProxy(typeof(DictionaryDebugView<,>))]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "_monitor is not really a resource")]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Naming is consistent with SortedList")]
    public class ObservableSortedList<TKey, TValue> :
        IDictionary<TKey, TValue>, IDictionary,
        IReadOnlyDictionary<TKey, TValue>, IReadOnlyCollection<KeyValuePair<TKey, TValue>>,
        INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store that holds all data; sorted order and the indexes reported in events come
        /// from it, and the same instance is handed to _values so both views read one store.
        /// </summary>
        private readonly SortedList<TKey, TValue> _list;
        /// <summary>
        /// Read-only view over _list's values whose CollectionChanged is fed from
        /// OnCollectionChanged with the value-only args.
        /// </summary>
        private readonly ObservableValues _values;

        /// <summary>
        /// Counter is above zero only while OnCollectionChanged is running handlers;
        /// CheckReentrancy reads it.
        /// </summary>
        private readonly CollectionChangedMonitor _monitor; // Lets us test for reentrancy

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each constructor builds _list before _values because ObservableValues captures that
        /// exact instance; the monitor starts at zero, so the collection is not busy.
        /// </summary>
        public ObservableSortedList()
        {
            _list = new SortedList<TKey, TValue>();
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(int capacity)
        {
            _list = new SortedList<TKey, TValue>(capacity);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(IComparer<TKey> comparer)
        {
            _list = new SortedList<TKey, TValue>(comparer);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        /// <summary>
        /// Copies the dictionary's entries into sorted order; no events are raised because nothing
        /// can be subscribed yet.
        /// </summary>
        public ObservableSortedList(IDictionary<TKey, TValue> dictionary)
        {
            _list = new SortedList<TKey, TValue>(dictionary);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        public ObservableSortedList(int capacity, IComparer<TKey> comparer)
        {
            _list = new SortedList<TKey, TValue>(capacity, comparer);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        /// <summary>
        /// If the comparer treats two of the dictionary's keys as equal, the SortedList constructor
        /// throws ArgumentException on the duplicate.
        /// </summary>
        public ObservableSortedList(IDictionary<TKey, TValue> dictionary, IComparer<TKey> comparer)
        {
            _list = new SortedList<TKey, TValue>(dictionary, comparer);
            _monitor = new CollectionChangedMonitor();
            _values = new ObservableValues(_list);
        }

        /// <summary>
        /// Resizing storage changes no entries, so the setter raises nothing and skips the
        /// reentrancy check; a value below Count makes SortedList throw.
        /// </summary>
        public int Capacity
        {
            get { return _list.Capacity; }
            set { _list.Capacity = value; }
        }

        public IComparer<TKey> Comparer { get { return _list.Comparer; } }

        public int Count { get { return _list.Count; } }

        public TValue this[TKey key]
        {
            get { return _list[key]; }
            set
            {
                // The old value and index are read before the write, because afterwards IndexOfKey
                // can no longer tell an add from a replace; a missing key gives -1.
                CheckReentrancy();
                var oldValue = default(TValue);
                var index = _list.IndexOfKey(key);
                if (index >= 0)
                    oldValue = _list.Values[index];
                _list[key] = value;
                var item = new KeyValuePair<TKey, TValue>(key, value);
                if (index < 0)
                {
                    // Looked up again because a new key's position is only known once SortedList
                    // has placed it; e.g. with keys {a, c}, setting b gives -1 before the write
                    // and 1 after, so Add is reported at 1.
                    index = _list.IndexOfKey(key);
                    {
                        OnCollectionChanged(
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index),
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value, index));
                    }
                    // Count only changes on this add path, so the replace path below raises no
                    // PropertyChanged.
                    OnPropertyChanged("Count");
                }
                else
                {
                    var oldItem = new KeyValuePair<TKey, TValue>(key, oldValue);
                    // Setting an existing key, e.g. c in {a, c}, reports Replace at its unchanged
                    // index 1 with both the new and the old pair, so listeners can swap in place.
                    OnCollectionChanged(
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, oldItem, index),
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldValue, index));
                }
            }
        }

        /// <summary>
        /// SortedList's live, read-only keys list: it follows later changes but raises no events of
        /// its own.
        /// </summary>
        public IList<TKey> Keys { get { return _list.Keys; } }

        /// <summary>
        /// Unlike Keys, this view raises CollectionChanged in step with this object's own event.
        /// </summary>
        public IObservableList<TValue> Values { get { return _values; } }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool IDictionary.IsFixedSize { get { return ((IDictionary)_list).IsFixedSize; } }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly { get { return ((ICollection<KeyValuePair<TKey, TValue>>)_list).IsReadOnly; } }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool IDictionary.IsReadOnly { get { return ((IDictionary)_list).IsReadOnly; } }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool ICollection.IsSynchronized { get { return ((ICollection)_list).IsSynchronized; } }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        object IDictionary.this[object key]
        {
            get { return ((IDictionary)_list)[key]; }
            set
            {
                // Null is rejected before the cast, since unboxing null into a value-type TKey
                // would throw NullReferenceException instead of a key error.
                if (key == null)
                    throw new ArgumentNullException("key");
                try
                {
                    var indexKey = (TKey)key;
                    // The inner catch turns a failed value cast into ArgumentException, which the
                    // outer catch does not intercept, so the outer catch only reports a failed key
                    // cast.
                    try
                    {
                        this[indexKey] = (TValue)value;
                    }
                    catch (InvalidCastException)
                    {
                        throw new ArgumentException("Wrong value type for this dictionary", "value");
                    }
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("Wrong key type for this dictionary", "key");
                }
            }
        }

        /// <summary>
        /// The explicit interface views forward to _list, so they reflect changes but never raise
        /// notifications.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        ICollection IDictionary.Keys
        {
            get { return ((IDictionary)_list).Keys; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        ICollection<TKey> IDictionary<TKey, TValue>.Keys
        {
            get { return ((IDictionary<TKey, TValue>)_list).Keys; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys
        {
            get { return ((IReadOnlyDictionary<TKey, TValue>)_list).Keys; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        object ICollection.SyncRoot { get { return ((ICollection)_list).SyncRoot; } }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        ICollection IDictionary.Values
        {
            get { return ((IDictionary)_list).Values; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        ICollection<TValue> IDictionary<TKey, TValue>.Values
        {
            get { return ((IDictionary<TKey, TValue>)_list).Values; }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values
        {
            get { return ((IReadOnlyDictionary<TKey, TValue>)_list).Values; }
        }

        public void Add(TKey key, TValue value)
        {
            // SortedList.Add throws ArgumentException on a duplicate key before any event, so
            // state and listeners are untouched.
            CheckReentrancy();
            _list.Add(key, value);
            var item = new KeyValuePair<TKey, TValue>(key, value);
            // Read after insertion; e.g. adding 5 to keys {1, 9} reports Add at index 1.
            var index = _list.IndexOfKey(key);
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value, index));
            OnPropertyChanged("Count");
        }

        public void Clear()
        {
            CheckReentrancy();
            // Reset is raised, and Count is announced, even when the list was already empty.
            _list.Clear();
            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            // Reset carries no item, so the same args object serves both the pair listeners and
            // the values view.
            OnCollectionChanged(e, e);
            OnPropertyChanged("Count");
        }

        public bool ContainsKey(TKey key)
        {
            return _list.ContainsKey(key);
        }

        public bool ContainsValue(TValue value)
        {
            return _list.ContainsValue(value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public int IndexOfKey(TKey key)
        {
            return _list.IndexOfKey(key);
        }

        public int IndexOfValue(TValue value)
        {
            return _list.IndexOfValue(value);
        }

        public bool Remove(TKey key)
        {
            // The check runs before the lookup, so even removing a missing key from inside a
            // handler throws.
            CheckReentrancy();
            var index = _list.IndexOfKey(key);
            // A missing key returns false with no events.
            if (index < 0)
                return false;
            // Captured before RemoveAt because the Remove event must report the pair and the
            // position it held.
            var oldValue = _list.Values[index];
            var oldItem = new KeyValuePair<TKey, TValue>(key, oldValue);
            _list.RemoveAt(index);
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem, index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldValue, index));
            OnPropertyChanged("Count");
            return true;
        }

        public void RemoveAt(int index)
        {
            CheckReentrancy();
            // An out-of-range index throws from Keys[index] before anything is changed or raised.
            var key = _list.Keys[index];
            var value = _list.Values[index];
            var item = new KeyValuePair<TKey, TValue>(key, value);
            _list.RemoveAt(index);
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, value, index));
            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Only shrinks storage, so no event is raised.
        /// </summary>
        public void TrimExcess()
        {
            _list.TrimExcess();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _list.TryGetValue(key, out value);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            // Routes through Add so pair-based adds get the same duplicate check and
            // notifications.
            Add(item.Key, item.Value);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        void IDictionary.Add(object key, object value)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            try
            {
                var indexKey = (TKey)key;
                try
                {
                    Add(indexKey, (TValue)value);
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("Wrong value type for this dictionary", "value");
                }
            }
            catch (InvalidCastException)
            {
                throw new ArgumentException("Wrong key type for this dictionary", "key");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            // SortedList's implementation matches the key and then the value, so a pair with the
            // right key but another value is not found.
            return ((ICollection<KeyValuePair<TKey, TValue>>)_list).Contains(item);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool IDictionary.Contains(object key)
        {
            return ((IDictionary)_list).Contains(key);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)_list).CopyTo(array, arrayIndex);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_list).CopyTo(array, index);
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return ((IDictionary)_list).GetEnumerator();
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            CheckReentrancy();
            // Unlike Remove(TKey), the entry goes only if the stored value equals item.Value by
            // the default comparer; e.g. with (a, 1) stored, removing (a, 2) returns false and
            // raises nothing.
            var index = _list.IndexOfKey(item.Key);
            if (index < 0)
                return false;
            var oldValue = _list.Values[index];
            if (!EqualityComparer<TValue>.Default.Equals(item.Value, oldValue))
                return false;
            _list.RemoveAt(index);
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index),
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item.Value, index));
            OnPropertyChanged("Count");
            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
        void IDictionary.Remove(object key)
        {
            // A key of the wrong type, or null, is ignored without an exception or event.
            if (key is TKey)
                Remove((TKey)key);
        }

        protected IDisposable BlockReentrancy()
        {
            // Returns the monitor itself; each call must be disposed exactly once, normally
            // through using, or the collection stays busy and every later mutation throws.
            return _monitor.Enter();
        }

        protected void CheckReentrancy()
        {
            // True while any OnCollectionChanged call is still inside its guarded block, i.e. a
            // handler of either event is running.
            if (_monitor.IsBusy)
                throw new InvalidOperationException("Cannot modify " + GetType().Name + " during CollectionChanged event");
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e, NotifyCollectionChangedEventArgs valueArgs)
        {
            // Both handler sets run inside one guarded block, so a values-view handler is blocked
            // too. The Count PropertyChanged raised by callers after this returns is outside the
            // guard.
            using (BlockReentrancy())
            {
                // A local copy keeps an unsubscribe between the null check and the call from
                // leaving a null delegate.
                var collectionChanged = CollectionChanged;
                if (collectionChanged != null)
                    collectionChanged(this, e);
                // Pair listeners are notified before the values view.
                _values.OnCollectionChanged(valueArgs);
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Counts rather than flags, so nested Enter calls, such as a derived override of
        /// OnCollectionChanged that also calls BlockReentrancy, stay busy until the outermost
        /// dispose.
        /// </summary>
        private class CollectionChangedMonitor : IDisposable
        {
            private int _count;

            public bool IsBusy { get { return _count > 0; } }

            public IDisposable Enter()
            {
                ++_count;
                // The same instance is returned from every Enter; its Dispose undoes one
                // increment.
                return this;
            }

            void IDisposable.Dispose()
            {
                --_count;
            }
        }

        /// <summary>
        /// Live, read-only view of the shared SortedList's values in key order. Its mutating
        /// members throw NotSupportedException, and its only event comes from the owner calling
        /// OnCollectionChanged.
        /// </summary>
        private class ObservableValues : IObservableList<TValue>
        {
            private readonly SortedList<TKey, TValue> _list;

            public ObservableValues(SortedList<TKey, TValue> list)
            {
                _list = list;
            }

            public TValue this[int index]
            {
                get { return _list.Values[index]; }
                set { throw new NotSupportedException(); }
            }

            public event NotifyCollectionChangedEventHandler CollectionChanged;

            public int Count
            {
                get { return _list.Count; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public void Add(TValue item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(TValue item)
            {
                // Value lookups scan linearly with the default equality comparer, unlike key
                // lookups, which search by the comparer.
                return _list.ContainsValue(item);
            }

            public void CopyTo(TValue[] array, int arrayIndex)
            {
                _list.Values.CopyTo(array, arrayIndex);
            }

            public IEnumerator<TValue> GetEnumerator()
            {
                return _list.Values.GetEnumerator();
            }

            public int IndexOf(TValue item)
            {
                return _list.IndexOfValue(item);
            }

            public void Insert(int index, TValue item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(TValue item)
            {
                throw new NotSupportedException();
            }

            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Called from the owner's OnCollectionChanged, so its handlers run inside the owner's
            /// reentrancy guard.
            /// </summary>
            public void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                if (CollectionChanged != null)
                    CollectionChanged(this, e);
            }
        }
    }

    /// <summary>
    /// A list of values where the underlying collection is an <see cref="ObservableSortedList{TKey, TValue}"/>
    /// but the keys are the same as the values.
    /// </summary>
    /// <typeparam name="T">The value type for the list.</typeparam>
    [DebuggerDisplay("Count = {Count}")]
    [DebuggerTypeProxy(typeof(DictionaryDebugView<,>))]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Naming is consistent with SortedList")]
    public class ObservableSortedList<T> : ObservableSortedList<T, T>
    {
        public ObservableSortedList() { }

        public ObservableSortedList(int capacity) : base(capacity) { }

        public ObservableSortedList(IComparer<T> comparer) : base(comparer) { }

        /// <summary>
        /// Each item becomes both key and value; a null sequence, or duplicate items, makes
        /// ToDictionary throw before the base list exists.
        /// </summary>
        public ObservableSortedList(IEnumerable<T> list) : base(list.ToDictionary(i => i)) { }

        public ObservableSortedList(int capacity, IComparer<T> comparer) : base(capacity, comparer) { }

        /// <summary>
        /// ToDictionary checks duplicates by default equality, not by comparer, so items that
        /// differ by equality but compare equal pass here and then make the SortedList constructor
        /// throw.
        /// </summary>
        public ObservableSortedList(IEnumerable<T> list, IComparer<T> comparer) : base(list.ToDictionary(i => i), comparer) { }

        /// <summary>
        /// Hides the base indexer for int positions. With T = int, this[2] through this type means
        /// position 2, not key 2. Keys and values are identical, so reading Keys gives the item.
        /// </summary>
        public new T this[int index]
        {
            get { return Keys[index]; }
        }

        public void Add(T item)
        {
            // The item is its own key, so adding an item already present throws ArgumentException
            // from the base Add.
            Add(item, item);
        }

        public new bool Contains(T item)
        {
            // Searches keys by the comparer, so an item can be found here without being equal to
            // the stored one by Equals.
            return ContainsKey(item);
        }

        public new int IndexOf(T item)
        {
            // Returns the sorted position, or -1 when absent.
            return IndexOfKey(item);
        }
    }

    /// <summary>
    /// Debugger view that shows the entries of a dictionary.
    /// </summary>
    internal class DictionaryDebugView<TKey, TValue>
    {
        /// <summary>
        /// Debugger proxy for both sorted list classes, which it receives as an IDictionary of the
        /// inspected object.
        /// </summary>
        private readonly IDictionary<TKey, TValue> _list;

        public DictionaryDebugView(IDictionary<TKey, TValue> list)
        {
            _list = list;
        }

        /// <summary>
        /// RootHidden shows the array's elements directly under the object rather than under an
        /// Items node. ToArray takes a snapshot in enumeration order, which is key order for these
        /// lists.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<TKey, TValue>[] Items { get { return _list.ToArray(); } }
    }
}
