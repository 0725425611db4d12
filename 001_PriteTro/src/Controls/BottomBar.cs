/*
 * Rebuilds a row of buttons each time ItemsSource is set. Each button binds an image to the item's
 * Icon and a label to its Title. The look comes from named application styles, which are left null
 * when missing.
 */
using System.Collections;
using System.Windows.Input;
using Xamarin.Forms;

namespace PriteTro.Controls
{
    // The bottom bar of the BBarTemplate page template: one button (icon + title) per item; a tap runs Tapped with the item.
    public class BottomBar : ContentView
    {
        public static readonly BindableProperty TappedProperty =
            BindableProperty.Create(nameof(Tapped), typeof(ICommand), typeof(BottomBar), null);

        /// <summary>
        /// Setting ItemsSource, including setting it to null, triggers a full rebuild of the bar.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable), typeof(BottomBar), null, propertyChanged: (b, o, n) => ((BottomBar)b).build());

        public ICommand Tapped
        {
            get => (ICommand)GetValue(TappedProperty);
            set => SetValue(TappedProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        readonly FlexLayout bar = new FlexLayout { Style = style("BBarBar") };

        public BottomBar()
        {
            Content = new ScrollView { Style = style("BBarView"), Content = bar };
        }

        /// <summary>
        /// Gives null when there is no running Application, when the key is missing or when the
        /// resource is not a Style. The control then keeps the default look.
        /// </summary>
        static Style style(string key) =>
            Application.Current != null && Application.Current.Resources.TryGetValue(key, out var s) ? s as Style : null;

        void build()
        {
            // Old buttons are dropped first, so each item appears once after a rebuild.
            bar.Children.Clear();
            if (ItemsSource == null) return;
            foreach (var item in ItemsSource)
            {
                var image = new Image { Style = style("BBarImage") };
                image.SetBinding(Image.SourceProperty, "Icon");
                var label = new Label { Style = style("BBarLabel") };
                label.SetBinding(Label.TextProperty, "Title");
                // BindingContext = item makes the "Icon" and "Title" paths resolve against each
                // item.
                var button = new StackLayout { Style = style("BBarBtnContainer"), BindingContext = item, Children = { image, label } };
                var tap = new TapGestureRecognizer { CommandParameter = item };
                // The command is bound to this control's Tapped rather than copied. Setting Tapped
                // after ItemsSource still reaches the buttons that already exist, and the tapped
                // item is passed as the parameter.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(Tapped), source: this));
                button.GestureRecognizers.Add(tap);
                bar.Children.Add(button);
            }
        }
    }
}
