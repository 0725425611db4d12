// Stand-in for Xamarin.Forms: BindableLayout (attached ItemsSource/ItemTemplate/ItemTemplateSelector/EmptyView realized into a layout's Children).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
	public static class BindableLayout
	{
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(Layout<View>), null,
			propertyChanged: (b, o, n) => Controller(b)?.SetItemsSource((IEnumerable)n));
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(Layout<View>), null,
			propertyChanged: (b, o, n) => Controller(b)?.Realize());
		public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(Layout<View>), null,
			propertyChanged: (b, o, n) => Controller(b)?.Realize());
		public static readonly BindableProperty EmptyViewProperty = BindableProperty.CreateAttached("EmptyView", typeof(object), typeof(Layout<View>), null,
			propertyChanged: (b, o, n) => Controller(b)?.Realize());
		public static readonly BindableProperty EmptyViewTemplateProperty = BindableProperty.CreateAttached("EmptyViewTemplate", typeof(DataTemplate), typeof(Layout<View>), null,
			propertyChanged: (b, o, n) => Controller(b)?.Realize());
		static readonly BindableProperty ControllerProperty = BindableProperty.CreateAttached("BindableLayoutController", typeof(BindableLayoutController), typeof(Layout<View>), null);

		public static IEnumerable GetItemsSource(BindableObject b) => (IEnumerable)b.GetValue(ItemsSourceProperty);
		public static void SetItemsSource(BindableObject b, IEnumerable value) => b.SetValue(ItemsSourceProperty, value);
		public static DataTemplate GetItemTemplate(BindableObject b) => (DataTemplate)b.GetValue(ItemTemplateProperty);
		public static void SetItemTemplate(BindableObject b, DataTemplate value) => b.SetValue(ItemTemplateProperty, value);
		public static DataTemplateSelector GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector)b.GetValue(ItemTemplateSelectorProperty);
		public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector value) => b.SetValue(ItemTemplateSelectorProperty, value);
		public static object GetEmptyView(BindableObject b) => b.GetValue(EmptyViewProperty);
		public static void SetEmptyView(BindableObject b, object value) => b.SetValue(EmptyViewProperty, value);
		public static DataTemplate GetEmptyViewTemplate(BindableObject b) => (DataTemplate)b.GetValue(EmptyViewTemplateProperty);
		public static void SetEmptyViewTemplate(BindableObject b, DataTemplate value) => b.SetValue(EmptyViewTemplateProperty, value);

		static BindableLayoutController Controller(BindableObject b)
		{
			if (!(b is Layout<View> layout))
				return null;
			var c = (BindableLayoutController)b.GetValue(ControllerProperty);
			if (c == null)
				b.SetValue(ControllerProperty, c = new BindableLayoutController(layout));
			return c;
		}
	}

	// Keeps a layout's Children equal to one realized view per item (or the empty view).
	internal sealed class BindableLayoutController
	{
		readonly Layout<View> _layout;
		readonly ItemsSourceObserver _observer;
		readonly List<View> _realized = new List<View>();

		public BindableLayoutController(Layout<View> layout)
		{
			_layout = layout;
			_observer = new ItemsSourceObserver(OnCollectionChanged);
		}

		public void SetItemsSource(IEnumerable source)
		{
			_observer.Watch(source, false);
			Realize();
		}

		View Create(object item)
		{
			var template = BindableLayout.GetItemTemplate(_layout) ?? BindableLayout.GetItemTemplateSelector(_layout);
			if (template == null)
				return new Label { Text = item?.ToString(), BindingContext = item };
			var content = ItemsRealizer.Create(template, item, _layout);
			return content as View ?? (content as ViewCell)?.View;
		}

		void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// Only an add at a known index into a non-empty list whose views are all still present
			// updates in place; every other change (remove, replace, move, reset, or an add into
			// an empty list) clears and recreates all children, whereas Xamarin.Forms applies each
			// change to just the affected children.
			if (_realized.Count > 0 && e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0 && e.NewStartingIndex <= _realized.Count
				&& _realized.All(v => _layout.Children.Contains(v)))
			{
				int i = e.NewStartingIndex;
				foreach (var item in e.NewItems)
				{
					var v = Create(item);
					if (v == null)
						continue;
					int at = i < _realized.Count ? _layout.Children.IndexOf(_realized[i]) : _layout.Children.IndexOf(_realized[_realized.Count - 1]) + 1;
					_realized.Insert(i++, v);
					_layout.Children.Insert(at, v);
				}
			}
			else
				Realize();
		}

		public void Realize()
		{
			_layout.Children.Clear();
			_realized.Clear();
			var source = BindableLayout.GetItemsSource(_layout);
			if (source != null)
				foreach (var item in source)
				{
					var v = Create(item);
					if (v == null)
						continue;
					_realized.Add(v);
					_layout.Children.Add(v);
				}
			if (_realized.Count == 0 && source != null)
			{
				var empty = BindableLayout.GetEmptyView(_layout);
				View ev = empty as View;
				var tpl = BindableLayout.GetEmptyViewTemplate(_layout);
				if (ev == null && tpl != null)
					ev = ItemsRealizer.Create(tpl, empty, _layout) as View;
				else if (ev == null && empty != null)
					ev = new Label { Text = empty.ToString() };
				if (ev != null)
					_layout.Children.Add(ev);
			}
		}
	}
}
