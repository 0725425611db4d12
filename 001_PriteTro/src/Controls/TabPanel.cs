/*
 * Builds one button per TabItem whenever ItemsSource is set. A click stores the button's index in
 * Position and then runs TabChanged with the item. Any change of Position or DynamicBackground
 * restyles the buttons: the selected one gets the extra "Toggled" style class and, if asked, a
 * gray background.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using PriteTro.Models;

namespace PriteTro.Controls
{
    // A row of tab buttons, one per TabItem; a tap selects the tab (Position) and runs TabChanged with its TabItem.
    public class TabPanel : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable<TabItem>), typeof(TabPanel), null, propertyChanged: (b, o, n) => ((TabPanel)b).build());

        public static readonly BindableProperty TabChangedProperty =
            BindableProperty.Create(nameof(TabChanged), typeof(ICommand), typeof(TabPanel), null);

        /// <summary>
        /// TwoWay, so a bound view model sees the taps, and setting it from code moves the
        /// selection.
        /// </summary>
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int),
            typeof(TabPanel), 0, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((TabPanel)b).restyle());

        public static readonly BindableProperty DynamicBackgroundProperty = BindableProperty.Create(nameof(DynamicBackground),
            typeof(bool), typeof(TabPanel), false, propertyChanged: (b, o, n) => ((TabPanel)b).restyle());

        public IEnumerable<TabItem> ItemsSource
        {
            get => (IEnumerable<TabItem>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ICommand TabChanged
        {
            get => (ICommand)GetValue(TabChangedProperty);
            set => SetValue(TabChangedProperty, value);
        }

        public int Position
        {
            get => (int)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        // The selected tab gets a light gray background (otherwise the style sheet decides).
        public bool DynamicBackground
        {
            get => (bool)GetValue(DynamicBackgroundProperty);
            set => SetValue(DynamicBackgroundProperty, value);
        }

        readonly StackLayout bar = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };

        public TabPanel()
        {
            Content = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = bar };
        }

        void build()
        {
            bar.Children.Clear();
            // A null ItemsSource leaves the bar empty.
            foreach (var item in ItemsSource ?? Enumerable.Empty<TabItem>())
            {
                // The label falls back to Id when Title is null. Its case is kept as written.
                var button = new Button { Text = item.Title ?? item.Id, TextTransform = TextTransform.None, BindingContext = item };
                button.Clicked += (s, e) =>
                {
                    // The index is taken at click time from the button's place in the bar.
                    Position = bar.Children.IndexOf(button);
                    // With no command, or one that refuses the item, only the selection changes.
                    if (TabChanged?.CanExecute(item) ?? false) TabChanged.Execute(item);
                };
                bar.Children.Add(button);
            }
            // Needed because a rebuild does not change Position, so no other restyle would run.
            restyle();
        }

        void restyle()
        {
            for (int i = 0; i < bar.Children.Count; i++)
            {
                // A Position outside 0..Count-1 leaves every tab unselected.
                var on = i == Position;
                bar.Children[i].StyleClass = on ? new[] { "TabPanelButton", "Toggled" } : new[] { "TabPanelButton" };
                // When DynamicBackground is off, the backgrounds are left as they are, including
                // colors set while it was on.
                if (DynamicBackground) bar.Children[i].BackgroundColor = on ? Color.LightGray : Color.Transparent;
            }
        }
    }
}
