/*
 * Wraps an ObservableSortedList as a read-only view. Every read member forwards to the wrapped
 * list, and every member that would add, remove, clear or assign throws NotSupportedException. The
 * constructor subscribes to the wrapped list's CollectionChanged and PropertyChanged events and
 * re-raises them from the wrapper, so anything bound to the view sees changes made through the
 * underlying list. The single-parameter subclass is for lists whose keys and values share one
 * type, and it adds positional and membership access through the keys. Changes can only be made by
 * whoever holds the wrapped list itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
	/// <summary>
	/// The view holds no entries of its own, so Count, lookups and enumeration reflect the wrapped
	/// list's state at the moment of each call.
	/// </summary>
	[DebuggerDisplay("Count = {Count}")]
	[DebuggerTypeProxy(typeof(DictionaryDebugView<,>))]
	[SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Naming is consistent with SortedList")]
	public class ReadOnlyObservableSortedList<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary, INotifyCollectionChanged, INotifyPropertyChanged, IReadOnlyDictionary<TKey, TValue>
	{
		/// <summary>
		/// Null is not checked, so a null list fails in the constructor at the first event
		/// subscription.
		/// </summary>
		private readonly ObservableSortedList<TKey, TValue> _list;

		/// <summary>
		/// Raised whenever the wrapped list raises its own CollectionChanged, with the same event
		/// arguments.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		public ReadOnlyObservableSortedList(ObservableSortedList<TKey, TValue> list)
		{
			_list = list;
			// These subscriptions are never removed, so the wrapped list keeps this wrapper
			// reachable for as long as the list itself is reachable.
			_list.CollectionChanged += SetCollectionChanged;
			_list.PropertyChanged += SetPropertyChanged;
		}

		public IComparer<TKey> Comparer => _list.Comparer;

		public int Count => _list.Count;

		/// <summary>
		/// Reading forwards to the wrapped list, so a missing key behaves exactly as it does there.
		/// Assigning always throws, even for an existing key.
		/// </summary>
		public TValue this[TKey key]
		{
			get
			{
				return _list[key];
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public IList<TKey> Keys => _list.Keys;

		public IObservableList<TValue> Values => _list.Values;

		/// <summary>
		/// IsFixedSize and IsSynchronized are passed through from the wrapped list. The IsReadOnly
		/// members below report true no matter what the wrapped list says, which matches the
		/// throwing mutators.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		bool IDictionary.IsFixedSize => ((IDictionary)_list).IsFixedSize;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => true;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		bool IDictionary.IsReadOnly => true;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		bool ICollection.IsSynchronized => ((IDictionary)_list).IsSynchronized;

		/// <summary>
		/// The non-generic indexer follows the same rule as the generic one: the get goes through
		/// the wrapped list's IDictionary implementation, and the set always throws.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		object IDictionary.this[object key]
		{
			get
			{
				return ((IDictionary)_list)[key];
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		ICollection IDictionary.Keys => ((IDictionary)_list).Keys;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		ICollection<TKey> IDictionary<TKey, TValue>.Keys => ((IDictionary<TKey, TValue>)_list).Keys;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => ((IReadOnlyDictionary<TKey, TValue>)_list).Keys;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		object ICollection.SyncRoot => ((ICollection)_list).SyncRoot;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		ICollection IDictionary.Values => ((IDictionary)_list).Values;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		ICollection<TValue> IDictionary<TKey, TValue>.Values => ((IDictionary<TKey, TValue>)_list).Values;

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => ((IReadOnlyDictionary<TKey, TValue>)_list).Values;

		/// <summary>
		/// The public Add, Clear and Remove below, and the explicit interface forms further down,
		/// all throw unconditionally. To change contents, call the wrapped ObservableSortedList.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
            throw new NotSupportedException();
		}

		public void Clear()
		{
            throw new NotSupportedException();
		}

		public bool ContainsKey(TKey key)
		{
			return _list.ContainsKey(key);
		}

		public bool ContainsValue(TValue value)
		{
			return _list.ContainsValue(value);
		}

		/// <summary>
		/// Enumeration walks the wrapped list directly, so the items and their order are whatever
		/// that list yields.
		/// </summary>
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		/// <summary>
		/// Index lookups forward to the wrapped list unchanged, so the positions match its internal
		/// order.
		/// </summary>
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
            throw new NotSupportedException();
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			return _list.TryGetValue(key, out value);
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
		{
            throw new NotSupportedException();
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		void IDictionary.Add(object key, object value)
		{
            throw new NotSupportedException();
		}

		/// <summary>
		/// Pair membership is answered by the wrapped list's own ICollection Contains.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
		{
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

		/// <summary>
		/// The non-generic enumerator reuses the generic one, so both yield the same KeyValuePair
		/// items in the same order.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
		{
            throw new NotSupportedException();
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = ".NET collection API...")]
		void IDictionary.Remove(object key)
		{
            throw new NotSupportedException();
		}

		/// <summary>
		/// Subclasses can override this to intercept forwarded events. The argument object from the
		/// wrapped list is passed on as is, not rebuilt.
		/// </summary>
		protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			CollectionChanged?.Invoke(this, e);
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
		}

		/// <summary>
		/// The original sender is dropped here, so subscribers see this wrapper as the sender
		/// rather than the inner list.
		/// </summary>
		private void SetCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnCollectionChanged(e);
		}

		private void SetPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(e);
		}
	}

	/// <summary>
	/// For a wrapped list whose keys and values are the same type T, this view exposes the items by
	/// key.
	/// </summary>
	[SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Naming is consistent with SortedList")]
	public class ReadOnlyObservableSortedList<T> : ReadOnlyObservableSortedList<T, T>
	{
		public ReadOnlyObservableSortedList(ObservableSortedList<T> list) : base(list) { }

		/// <summary>
		/// Position i reads Keys[i]. For example, if Keys holds 3, 7, 9 in that order, this[1]
		/// yields 7, and an index of 3 or more fails in Keys.
		/// </summary>
		public T this[int index] => Keys[index];

		/// <summary>
		/// Contains and IndexOf both treat the item as a key, so IndexOf(9) in the example above
		/// returns 2 by way of IndexOfKey.
		/// </summary>
		public bool Contains(T item) => ContainsKey(item);

		public int IndexOf(T item) => IndexOfKey(item);
	}
}
