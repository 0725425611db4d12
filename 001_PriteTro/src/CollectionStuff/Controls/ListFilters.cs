/*
 * Builds one filter input for each column of a bound column list and reports which filters are
 * filled in. Setting Model or Group rebuilds the children through Populate and discards earlier
 * values. Select-type columns become Pickers and others become Entries, each tagged with its
 * column id in ClassId. Their events go to valueChanged, which keeps a map from column id to value
 * and raises Changed with its pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

using static PriteTro.CollectionStuff.Data.Collection;


namespace PriteTro.CollectionStuff.Controls
	{
	public class ListFilters : StackLayout
		{
		public static readonly BindableProperty ModelProperty = BindableProperty.Create(nameof(Model), typeof(List<CollectionColumn>), typeof(ListFilters), defaultValue: null,
		                             BindingMode.TwoWay, propertyChanged: OnModelPropertyChanged);

		public List<CollectionColumn> Model
			{
			get => (List<CollectionColumn>)GetValue(ModelProperty);
			set => SetValue(ModelProperty, value);
			}


		public static readonly BindableProperty GroupProperty = BindableProperty.Create(nameof(Group), typeof(string), typeof(ListFilters), defaultValue: null,
		                             BindingMode.TwoWay, propertyChanged: OnGroupPropertyChanged);

		public string Group
			{
			get => (string)GetValue(GroupProperty);
			set => SetValue(GroupProperty, value);
			}


		public delegate void ChangedHandler(ListFilters sender, List<KeyValuePair<string, string>> values);
		public event ChangedHandler Changed = null;


		static void OnModelPropertyChanged(BindableObject bindable, object oldValue, object newValue)
			{
			ListFilters list = (ListFilters)bindable;
			// Each callback passes the new value together with the other property's current value,
			// so either change goes through the same rebuild.
			list.Populate((List<CollectionColumn>)newValue, list.Group);
			}


		static void OnGroupPropertyChanged(BindableObject bindable, object oldValue, object newValue)
			{
			ListFilters list = (ListFilters)bindable;
			list.Populate(list.Model, newValue as string);
			}


		/// <summary>
		/// Kept null rather than empty when no filter is set, so Changed then receives null.
		/// </summary>
		Dictionary<string, string> currentValues = null;

		void valueChanged(object sender, EventArgs args)
			{
			string columnId = null;
			string value = null;


			if (sender is Entry)
				{
				Entry entry = (Entry)sender;
				columnId = entry.ClassId;
				value = entry.Text;
				}

			else if (sender is Picker)
				{
				Picker picker = (Picker)sender;
				columnId = picker.ClassId;

				if (picker.SelectedItem is KeyValuePair<string, string>)
					{
					var pair = (KeyValuePair<string, string>)picker.SelectedItem;
					// The pair's Key, not its displayed Value, becomes the filter value.
					value = pair.Key;					
					}
				}


			bool changed = false;


			if (!String.IsNullOrEmpty(columnId))
				{
				// An empty value removes the column, and Changed fires only if that column was
				// stored, so clearing an unset field raises nothing.
				if (String.IsNullOrEmpty(value))
					{
					if (currentValues != null && currentValues.ContainsKey(columnId))
						{
						currentValues.Remove(columnId);

						if (currentValues.Count == 0)
							currentValues = null;

						changed = true;
						}
					}
				else
					{
					if (currentValues != null)
						currentValues[columnId] = value;
					else
						currentValues = new Dictionary<string, string> { { columnId, value } };
					
					// Any non-empty value counts as a change, even one equal to the stored value.
					changed = true;
					}
				}


			if (changed)
				Changed?.Invoke(this, currentValues?.ToList());
			}


		void Populate(List<CollectionColumn> newModel, string newGroup)
			{
			// The rebuild resets the values without raising Changed.
			this.Children.Clear();
			currentValues = null;


			if (newModel != null)
				{
				foreach (var column in newModel)
					{
					// A null group shows every column, and otherwise only columns whose TabId
					// matches.
					if (newGroup == null || column.TabId == newGroup)
						{
						if (column.Type == CollectionType.Select)
							{
							var picker = new Picker();
							picker.ItemsSource = column.Entries;
							picker.ItemDisplayBinding = new Binding("Value");
							picker.Title = column.Title;

							picker.HorizontalOptions = LayoutOptions.FillAndExpand;
							picker.ClassId = column.Id;
							picker.SelectedIndexChanged += valueChanged;
							
							this.Children.Add(picker);
							}

						else
							{
							var entry = new Entry();
							entry.ClassId = column.Id;
							entry.HorizontalOptions = LayoutOptions.FillAndExpand;
							entry.Placeholder = column.Title;
							// Entries report only on Completed, not on each keystroke.
							entry.Completed += valueChanged;

							this.Children.Add(entry);
							}
						}
					}
				}
			}
		}
	}
