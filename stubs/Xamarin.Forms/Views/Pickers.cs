// Stand-in for Xamarin.Forms: Picker, DatePicker, TimePicker and DateChangedEventArgs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
	public class DateChangedEventArgs : EventArgs
	{
		public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; }
		public DateTime OldDate { get; }
		public DateTime NewDate { get; }
	}

	public class Picker : View
	{
		public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Picker), null);
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Picker), Color.Default);
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(Picker), null,
			propertyChanged: (b, o, n) => ((Picker)b).OnItemsSourceChanged((IList)o, (IList)n));
		public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
			coerceValue: (b, v) => ((Picker)b).CoerceIndex((int)v),
			propertyChanged: (b, o, n) => ((Picker)b).OnSelectedIndexChanged());
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay,
			propertyChanged: (b, o, n) => ((Picker)b).OnSelectedItemChanged(n));

		readonly ObservableCollection<string> _items = new ObservableCollection<string>();
		BindingBase _itemDisplayBinding;
		bool _syncing;

		public Picker()
		{
			_items.CollectionChanged += (s, e) => { if (!_syncing) SelectedIndex = CoerceIndex(SelectedIndex); };
		}

		/// <summary>
		/// Items stays writable here even while ItemsSource is set, unlike Xamarin.Forms, which
		/// locks Items then and throws InvalidOperationException on any change to it.
		/// </summary>
		public IList<string> Items => _items;
		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

		public BindingBase ItemDisplayBinding
		{
			get => _itemDisplayBinding;
			set
			{
				if (_itemDisplayBinding == value)
					return;
				OnPropertyChanging();
				_itemDisplayBinding = value;
				ResetItems();
				OnPropertyChanged();
			}
		}

		public event EventHandler SelectedIndexChanged;

		int CoerceIndex(int index) => Math.Max(-1, Math.Min(index, _items.Count - 1));

		// The text shown for an item: ItemDisplayBinding's path (and converter) applied to it, else ToString().
		string DisplayOf(object item)
		{
			if (item == null)
				return null;
			if (_itemDisplayBinding is Binding b && !string.IsNullOrEmpty(b.Path) && b.Path != ".")
			{
				object value = item;
				foreach (var part in b.Path.Split('.'))
				{
					if (value == null)
						break;
					var prop = value.GetType().GetProperty(part);
					value = prop?.GetValue(value);
				}
				if (b.Converter != null)
					value = b.Converter.Convert(value, typeof(string), b.ConverterParameter, CultureInfo.CurrentUICulture);
				if (!string.IsNullOrEmpty(b.StringFormat))
					return string.Format(b.StringFormat, value);
				return value?.ToString();
			}
			return item.ToString();
		}

		void OnItemsSourceChanged(IList oldValue, IList newValue)
		{
			if (oldValue is INotifyCollectionChanged oc)
				oc.CollectionChanged -= OnItemsSourceCollectionChanged;
			if (newValue is INotifyCollectionChanged nc)
				nc.CollectionChanged += OnItemsSourceCollectionChanged;
			ResetItems();
		}

		void OnItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => ResetItems();

		void ResetItems()
		{
			// Setting ItemsSource to null leaves Items holding the old display strings in this
			// stub, unlike Xamarin.Forms, which clears Items and unlocks them again.
			if (ItemsSource == null)
				return;
			var selected = SelectedItem;
			_syncing = true;
			_items.Clear();
			foreach (var item in ItemsSource)
				_items.Add(DisplayOf(item));
			_syncing = false;
			int index = selected != null ? IndexOfSource(selected) : -1;
			if (index != SelectedIndex)
				SelectedIndex = index;
			else
				UpdateSelectedItem();
		}

		int IndexOfSource(object item)
		{
			if (ItemsSource == null)
				return -1;
			int i = 0;
			foreach (var o in ItemsSource)
			{
				if (Equals(o, item))
					return i;
				i++;
			}
			return -1;
		}

		void UpdateSelectedItem()
		{
			int index = SelectedIndex;
			object item = null;
			if (index >= 0)
				item = ItemsSource != null ? (index < ItemsSource.Count ? ItemsSource[index] : null) : (index < _items.Count ? _items[index] : null);
			_syncing = true;
			SelectedItem = item;
			_syncing = false;
		}

		void OnSelectedIndexChanged()
		{
			UpdateSelectedItem();
			SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
		}

		void OnSelectedItemChanged(object item)
		{
			if (_syncing)
				return;
			int index = ItemsSource != null ? IndexOfSource(item) : (item == null ? -1 : _items.IndexOf(item.ToString()));
			if (index != SelectedIndex)
				SelectedIndex = index;
		}
	}

	public class DatePicker : View
	{
		public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(string), typeof(DatePicker), "d");
		public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DatePicker), default(DateTime), BindingMode.TwoWay,
			coerceValue: (b, v) => ((DatePicker)b).Clamp(((DateTime)v).Date),
			propertyChanged: (b, o, n) => ((DatePicker)b).DateSelected?.Invoke(b, new DateChangedEventArgs((DateTime)o, (DateTime)n)),
			defaultValueCreator: b => DateTime.Today);
		/// <summary>
		/// Changing MinimumDate or MaximumDate here neither checks the new bound nor moves an
		/// existing Date into the new range, unlike Xamarin.Forms, which validates both bounds and
		/// coerces Date to fit them.
		/// </summary>
		public static readonly BindableProperty MinimumDateProperty = BindableProperty.Create(nameof(MinimumDate), typeof(DateTime), typeof(DatePicker), new DateTime(1900, 1, 1));
		public static readonly BindableProperty MaximumDateProperty = BindableProperty.Create(nameof(MaximumDate), typeof(DateTime), typeof(DatePicker), new DateTime(2100, 12, 31));
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(DatePicker), Color.Default);

		object Clamp(DateTime d) => d < MinimumDate ? MinimumDate : d > MaximumDate ? MaximumDate : d;

		public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
		public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }
		public DateTime MinimumDate { get => (DateTime)GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
		public DateTime MaximumDate { get => (DateTime)GetValue(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

		public event EventHandler<DateChangedEventArgs> DateSelected;
	}

	public class TimePicker : View
	{
		public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(string), typeof(TimePicker), "t");
		public static readonly BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan), typeof(TimePicker), TimeSpan.Zero, BindingMode.TwoWay,
			validateValue: (b, v) => (TimeSpan)v >= TimeSpan.Zero && (TimeSpan)v < TimeSpan.FromDays(1));

		public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
		public TimeSpan Time { get => (TimeSpan)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }
	}
}
