using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
	/// <summary>
	/// Fires when the value of an item is changed
	/// </summary>
	public class GrowableItemValueChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public GrowableItemValueChangedEventArgs(GrowableCollectionItem item)
		{
			Item = item;
		}

		/// <summary>
		/// The item in the collection whose value was just changed
		/// </summary>
		public GrowableCollectionItem Item { get; }
	}

	/// <summary>
	/// An observable collection that always has an empty extra value at the end for adding new strings
	/// </summary>
	public class GrowableObservableCollection : ObservableCollection<GrowableCollectionItem>
	{
		/// <summary>
		/// Fires when the value of an item within the collection is changed
		/// </summary>
		public event EventHandler<GrowableItemValueChangedEventArgs> ItemValueChanged;

		/// <summary>
		/// The number of values in the collection, not counting the empty one at the end
		/// </summary>
		public int ValueCount
		{
			// Assumes the trailing empty row is present, so an empty-looking collection reports 0,
			// not -1.
			get { return Count - 1; }
		}

		/// <summary>
		/// Constructs an empty collection with a single empty value
		/// </summary>
		public GrowableObservableCollection()
		{
			GrowableCollectionItem.AddToList(this, null);
		}

		/// <summary>
		/// Constructs a collection using values copied from another collection
		/// </summary>
		public GrowableObservableCollection(IEnumerable<string> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException(nameof(collection));
			}
			foreach (string value in collection)
			{
				GrowableCollectionItem.AddToList(this, value);
			}
			// An empty sequence adds no item, so the empty row for new entries is added here.
			if (Count == 0)
			{
				GrowableCollectionItem.AddToList(this, null);
			}
		}

		/// <summary>
		/// Adds a new string value to the end of the collection
		/// </summary>
		public void Add(string value)
		{
			GrowableCollectionItem.AddToList(this, value);
		}

		/// <summary>
		/// Returns an enumerable collection of all string values in the collection
		/// </summary>
		public IEnumerable<string> Values()
		{
			// Skips the last item, which is the empty row kept for new entries.
			return this.Take(Count - 1).Select(item => item.Value);
		}

		/// <summary>
		/// Keeps exactly one empty row at the end after any change: adds one if the last item holds
		/// a value, and removes a duplicate empty row if the last two are both empty.
		/// </summary>
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged(e);
			int count = Count;
			// Count 0 happens after Clear, which would otherwise leave no row for typing.
			if (count == 0 || !string.IsNullOrEmpty(this[count - 1].Value))
			{
				GrowableCollectionItem.AddToList(this, null);
			}
			else if (count > 1 && string.IsNullOrEmpty(this[count - 2].Value))
			{
				RemoveAt(count - 1);
			}
		}

		/// <summary>
		/// Raises the ItemValueChanged event
		/// </summary>
		protected virtual void OnItemValueChanged(GrowableCollectionItem item)
		{
			var eh = ItemValueChanged;
			eh?.Invoke(this, new GrowableItemValueChangedEventArgs(item));
		}

		/// <summary>
		/// Unsubscribes every item before clearing, since base.ClearItems raises no per-item
		/// removal.
		/// </summary>
		protected override void ClearItems()
		{
			foreach (GrowableCollectionItem item in this)
			{
				item.PropertyChanged -= ItemPropertyChanged;
			}
			base.ClearItems();
		}

		protected override void InsertItem(int index, GrowableCollectionItem item)
		{
			item.PropertyChanged += ItemPropertyChanged;
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			this[index].PropertyChanged -= ItemPropertyChanged;
			base.RemoveItem(index);
		}

		/// <summary>
		/// Moves the value-change subscription from the replaced item to the new one.
		/// </summary>
		protected override void SetItem(int index, GrowableCollectionItem item)
		{
			this[index].PropertyChanged -= ItemPropertyChanged;
			item.PropertyChanged += ItemPropertyChanged;
			base.SetItem(index, item);
		}

		/// <summary>
		/// Only changes to Value are forwarded; other property changes are ignored.
		/// </summary>
		private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!(sender is GrowableCollectionItem item) || e.PropertyName != nameof(item.Value))
			{
				return;
			}
			OnItemValueChanged(item);
		}
	}

	/// <summary>
	/// One item in a GrowableObservableCollection
	/// </summary>
	[DebuggerDisplay("Value={Value}")]
	public class GrowableCollectionItem : ViewModel
	{
		private string _value;
		private readonly IList<GrowableCollectionItem> _list;

		/// <summary>
		/// The string value of this item
		/// </summary>
		public string Value
		{
			get { return _value; }
			set
			{
				if (_value == value)
				{
					return;
				}
				// Only a change between empty and non-empty reshapes the list; null and "" both
				// count as empty.
				bool oldEmpty = string.IsNullOrEmpty(_value);
				bool newEmpty = string.IsNullOrEmpty(value);
				_value = value;
				if (oldEmpty && newEmpty)
				{
					// Setting the value from empty to empty shouldn't change the contents of the list
				}
				else
				{
					// Add or remove an empty item at the end of the list when transitioning to or from empty values
					if (oldEmpty && _list.Count > 0 && _list[_list.Count - 1] == this)
					{
						_list.Add(new GrowableCollectionItem(_list));
					}
					else if (newEmpty && _list.Count > 1 && _list[_list.Count - 2] == this)
					{
						_list.RemoveAt(_list.Count - 1);
					}
				}
				OnPropertyChanged(nameof(Value));
			}
		}

		/// <summary>
		/// Command to remove this item from the list
		/// </summary>
		public ICommand Remove
		{
			// The trailing empty row cannot be removed.
			get { return new RelayCommand(() => RemoveFromList(), () => _list.Count > 0 && _list[_list.Count - 1] != this); }
		}

		/// <summary>
		/// Creates a new item and adds it to the given list.
		/// </summary>
		/// <param name="list">The list to add the item to</param>
		/// <param name="value">The initial value of the item</param>
		public static GrowableCollectionItem AddToList(IList<GrowableCollectionItem> list, string value)
		{
			var item = new GrowableCollectionItem(list);
			// The value is set after the item is placed so the Value setter can adjust the
			// trailing row.
			if (list.Count == 0 || !string.IsNullOrEmpty(list[list.Count - 1]._value))
			{
				list.Add(item);
			}
			else
			{
				// Keep an empty item at the end, so add new items before it.
				list.Insert(list.Count - 1, item);
			}
			item.Value = value;
			return item;
		}

		/// <summary>
		/// Removes this item from the list it was added to
		/// </summary>
		public bool RemoveFromList()
		{
			bool removed = _list.Remove(this);
			if (removed)
			{
				// Removing the trailing empty row, or the last item, would leave no row to type
				// in, so one is added.
				if (_list.Count == 0 || !string.IsNullOrEmpty(_list[_list.Count - 1].Value))
				{
					// Add an empty item at the end
					_list.Add(new GrowableCollectionItem(_list));
				}
			}
			return removed;
		}

		private GrowableCollectionItem(IList<GrowableCollectionItem> list)
		{
			if (list == null)
			{
				throw new ArgumentNullException(nameof(list));
			}
			_list = list;
		}
	}
}
