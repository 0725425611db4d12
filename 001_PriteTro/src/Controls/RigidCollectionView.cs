/*
 * Stack layout that creates one View per ItemsSource item from ItemsTemplate. It records the
 * created views in _cachedElements, so a repopulate removes only those views and keeps any other
 * children.
 */
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public class RigidCollectionView : StackLayout
	{
		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(nameof(ItemsSource),typeof(IEnumerable<object>),typeof(RigidCollectionView),default(IEnumerable<object>),BindingMode.OneWay,null,OnItemSourceChanged);

        public IEnumerable<object> ItemsSource
        {
            get { return (IEnumerable<object>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemsTemplate { get; set; }

		List<View> _cachedElements = new List<View>();
		static void OnItemSourceChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var rc = bindable as RigidCollectionView;
			rc.Populate((IEnumerable<object>)newValue);
		}

		/// <summary>
		/// Rebuilds from the current ItemsSource. Setting ItemsTemplate does not trigger a rebuild
		/// by itself, so callers use this after changing the template.
		/// </summary>
		public void Populate()
		{
			Populate(ItemsSource);
		}

		void Populate(IEnumerable<object> dataArray)
		{
			// Remove any View that may have been added by the cell template
			foreach (var i in this._cachedElements)
            {
				Children.Remove(i);
			}
            _cachedElements.Clear();

			// Add Views
			DataTemplate template = ItemsTemplate;
            // A null template or a null source leaves the layout with no generated views.
            if (template != null && dataArray != null)
			{
				foreach (var data in dataArray)
                {
                    // The template must produce a View. Each view gets its item as BindingContext.
                    var view = template.CreateContent() as View;
                    view.BindingContext = data;
                    view.ClassId = $"{nameof(RigidCollectionView)}Element";
                    this._cachedElements.Add(view);
                    Children.Add(view);
				}
			}
		}
    }
}
