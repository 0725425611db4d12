/*
 * Shows one toggle button per TabItem in a flex layout and marks the one at CurrentPosition as
 * selected. Setting ItemsSource clears the children, resets CurrentPosition to 0 and rebuilds the
 * buttons through Init. A click moves the selection, swaps the style classes between the old and
 * new button, and runs TabChanged with the matching item. The index of a button in Children must
 * equal the index of its item in ItemsSource, because the click handler relies on that match.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PriteTro.Models;
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public class ButtonPanel : FlexLayout
	{
		public static readonly BindableProperty TabChangedProperty =
			BindableProperty.Create(nameof(TabChanged), typeof(ICommand), typeof(ButtonPanel), null, BindingMode.OneWay);

		// Public command on tab change
        public ICommand TabChanged
        {
            get { return (ICommand)GetValue(TabChangedProperty); }
            set { SetValue(TabChangedProperty, value); }
        }

		public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource),
				typeof(System.Collections.Generic.IEnumerable<TabItem>),
				typeof(ButtonPanel),
				Enumerable.Empty<TabItem>(),
				BindingMode.OneWay,
				null,
				ItemsChanged);

        public System.Collections.Generic.IEnumerable<TabItem> ItemsSource
        {
            get { return (System.Collections.Generic.IEnumerable<TabItem>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Returns early when there are no items or the clicked button is already selected, so
        /// clicking the current tab neither restyles nor re-runs the command. For example, clicking
        /// the third button while CurrentPosition is 0 turns off button 0, sets the position to 2
        /// and passes ItemsSource.ElementAt(2) to the command.
        /// </summary>
        private void ButtonClickedEvent(object sender, EventArgs args)
        {
			// Toggle the clicked button
			ToggleButton button = sender as ToggleButton;
			if (!this.ItemsSource.Any() || button.IsToggled)
				return;
			
			int position = this.Children.IndexOf(button);
			// The previous button has to be read before CurrentPosition is overwritten on the next
			// line.
			ToggleButton prevButton = this.CurrentPosition >= 0 ? this.Children[CurrentPosition] as ToggleButton : null;
			CurrentPosition = position;

			// Toggle the styling of the selected and deselected tabs
			button.IsToggled = true;
			button.StyleClass = flipClassState(true);
			if (prevButton != null)
			{
				prevButton.SetToggle(false);
				prevButton.StyleClass = flipClassState(false);
			}

			// Fire the command if exists
            var item = this.ItemsSource.ElementAt(position);
			var command = this.TabChanged;
			// CanExecute gets the tab's item, so the command can turn down a specific tab.
			if (command != null && command.CanExecute(item))
				command.Execute(item);
        }

        public int CurrentPosition { get; set; }

        /// <summary>
        /// Init is started without being awaited. On Android it waits 100 ms first, so the buttons
        /// can show up after this callback has returned.
        /// </summary>
        static void ItemsChanged(object bindable, object oldValue, object newValue)
        {
            var tp = bindable as ButtonPanel;
            tp.Children.Clear();
            tp.CurrentPosition = 0;
            tp.Init().ConfigureAwait(false);
        }

        /// <summary>
        /// Every button gets the base class "ButtonPanelButton", and the selected button also gets
        /// "Toggled".
        /// </summary>
        static string[] flipClassState(bool toggled)
		{
			return toggled ? new[] { $"{nameof(ButtonPanel)}Button", "Toggled" } : new[] { $"{nameof(ButtonPanel)}Button" };
        }

		async Task Init()
		{
			var items = this.ItemsSource;
			if (items != null && items.Count() > 0)
			{
				// Timing issue iOS
				string platform = Device.RuntimePlatform;

				switch (platform)
				{
					case Device.Android:
                        // Temporary fix for bindable updates Android
						await Task.Delay(100);
						break;
					case Device.iOS:
						if (!IsVisible)
							IsVisible = true;
						break;
				}

				// An out-of-range position falls back to 0. Because ItemsChanged resets
				// CurrentPosition to 0 just before calling Init, a rebuilt panel starts with the
				// first button selected.
				int currentIndex = (this.CurrentPosition > 0 && this.CurrentPosition < items.Count()) ? this.CurrentPosition : 0;
				int position = 0;

				foreach (var item in items)
				{
					var button = new ToggleButton(true) { Text = item.Title };

					if (position == currentIndex)
					{
						button.IsToggled = true;
						button.StyleClass = flipClassState(true);
					}
					else
					{
						button.StyleClass = flipClassState(false);
					}

					button.Clicked += ButtonClickedEvent;
					this.Children.Add(button);
					position++;
				}
			}
			else
			{
				// With no items the panel is hidden on iOS. The iOS branch above shows it again
				// once items arrive.
				if (Device.RuntimePlatform == Device.iOS && IsVisible)
					IsVisible = false;
			}
		}
    }
}
