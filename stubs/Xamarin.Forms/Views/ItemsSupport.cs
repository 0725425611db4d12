// Stand-in support for Xamarin.Forms items controls: realizing item templates and keeping logical children in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
	internal static class ItemsRealizer
	{
		// Content of the template (or of the selector's choice) for an item, with BindingContext = item.
		public static object Create(DataTemplate template, object item, BindableObject container)
		{
			if (template is DataTemplateSelector selector)
				template = selector.SelectTemplate(item, container);
			var content = template?.CreateContent();
			if (content is BindableObject bo)
				bo.BindingContext = item;
			return content;
		}

		public static List<object> ToList(IEnumerable source) => source == null ? new List<object>() : source.Cast<object>().ToList();

		// Makes owner.LogicalChildren equal to desired (same order), moving only what is out of place.
		public static void SyncLogicalChildren(Element owner, IList<Element> desired)
		{
			foreach (var old in owner.LogicalChildren.ToList())
				if (!desired.Contains(old))
					owner.RemoveLogicalChild(old);
			for (int i = 0; i < desired.Count; i++)
			{
				var current = owner.LogicalChildren;
				if (i < current.Count && ReferenceEquals(current[i], desired[i]))
					continue;
				if (current.Contains(desired[i]))
					owner.RemoveLogicalChild(desired[i]);
				owner.InsertLogicalChild(i, desired[i]);
			}
		}
	}

	// Follows an ItemsSource: calls back on any INotifyCollectionChanged change (of the source or, when grouped, of a group).
	internal sealed class ItemsSourceObserver
	{
		readonly Action<NotifyCollectionChangedEventArgs> _changed;
		readonly List<INotifyCollectionChanged> _watched = new List<INotifyCollectionChanged>();

		public ItemsSourceObserver(Action<NotifyCollectionChangedEventArgs> changed) { _changed = changed; }

		public void Watch(IEnumerable source, bool groups)
		{
			Unwatch();
			if (source is INotifyCollectionChanged n)
				Add(n);
			if (groups && source != null)
				foreach (var g in source)
					if (g is INotifyCollectionChanged gn && !(g is string))
						Add(gn);
		}

		void Add(INotifyCollectionChanged n)
		{
			n.CollectionChanged += OnChanged;
			_watched.Add(n);
		}

		public void Unwatch()
		{
			foreach (var n in _watched)
				n.CollectionChanged -= OnChanged;
			_watched.Clear();
		}

		void OnChanged(object sender, NotifyCollectionChangedEventArgs e) => _changed(e);
	}
}
