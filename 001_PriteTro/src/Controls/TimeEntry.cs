/*
 * Time counterpart of the date field: a text entry, an image button and a zero-sized TimePicker.
 * When the picker's time changes, the bindable Time is updated and hours and minutes are written
 * into the entry. Setting Time from code only updates the property and the picker, and the entry
 * text follows once the picker raises its change.
 */
using System;
using System.Linq;
using PriteTro.Controls;
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public partial class TimeEntry : StackLayout
	{
		/// <summary>
		/// The default value is evaluated once, when the type initializes, so it is the time of day
		/// at that moment.
		/// </summary>
		public static BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan), typeof(TimeEntry), DateTime.Now.TimeOfDay, BindingMode.TwoWay, null, onpropertyChanged);

		private PumpedEntry entry;
		readonly TimePicker timePicker;
		readonly ImageButton imageButton;

		public TimeSpan Time { get => timePicker.Time; set => updateTime(value, true); }

		static void onpropertyChanged(object bindable, object oldValue, object newValue)
		{
			(bindable as TimeEntry).updateTime((TimeSpan)newValue);
		}

		private void updateTime(TimeSpan value, bool coreval = true)
		{
			if (coreval)
			{
				this.SetValue(TimeProperty, value);
				this.timePicker.Time = value;
			}
			else
			{
				// Hours come from TotalHours, so spans longer than a day keep counting. For
				// example, 1 day 2 h 5 min gives "26:05", and 9 h 5 min gives "09:05".
				entry.Text = ((int)value.TotalHours).ToString().PadLeft(2, '0') + ":" + value.Minutes.ToString().PadLeft(2, '0');
			}
		}

		[TypeConverter(typeof(ListStringTypeConverter))]
		public System.Collections.Generic.IList<string> ControlStyleClass
		{
			get
			{
				return this.entry?.StyleClass;
			}
			set
			{
				if (this.entry != null)
					this.entry.StyleClass = value;
			}
		}

		private string imageSource = "time_white.png";
		public string ImageSource { get => imageSource; set { imageSource = value; imageButton.Source = value; } }
		public Color BadColor { get; set; } = Color.Red;

		public TimeEntry()
		{
			this.Orientation = StackOrientation.Horizontal;
			this.Spacing = 10.00;
			this.entry = new PumpedEntry();
			this.entry.Focused += DateTimeEntry_Focused;
			this.entry.Unfocused += TimeEntry_Unfocused;
			this.entry.StyleClass = this.ControlStyleClass;
			this.Children.Add(entry);

			imageButton = new ImageButton
			{
				Source = this.ImageSource,
				WidthRequest = 20,
			};
			imageButton.Clicked += HiddenTimeSelector_Clicked;
			this.Children.Add(imageButton);

			// The zero size keeps the picker focusable and able to open its dialog while taking no
			// visible space.
			timePicker = new TimePicker
			{
				IsEnabled = true,
				IsVisible = true,
				WidthRequest = 0,
				HeightRequest = 0,
			};
			this.timePicker.PropertyChanged += TimePicker_PropertyChanged;
			this.Children.Add(timePicker);
		}

		private void TimePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			// TimePicker's own property is also named Time, so nameof(Time) matches its change
			// notifications.
			if (args.PropertyName == nameof(Time))
			{
				if (this.entry.BackgroundColor == this.BadColor)
					this.entry.BackgroundColor = Color.Default;

				TimeSpan timespan = (sender as TimePicker).Time;
				this.SetValue(TimeProperty, timespan);
				updateTime(timespan, false);
            }
        }

        /// <summary>
        /// Focusing the entry makes its background transparent, which also clears any BadColor
        /// mark.
        /// </summary>
        private void DateTimeEntry_Focused(object sender, FocusEventArgs e)
		{
			(sender as Entry).BackgroundColor = Color.Transparent;
		}

		private void HiddenTimeSelector_Clicked(object sender, EventArgs e)
		{
			// Finds the picker through the sender's parent layout instead of using the field.
			var timePicker = (((sender as View).Parent as StackLayout).Children.First(child => child is TimePicker)) as TimePicker;
            timePicker.Focus();
		}
    }
}
