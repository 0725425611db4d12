/*
 * Joins a text entry, an image button and a zero-sized DatePicker into one horizontal date field.
 * The button focuses the hidden picker so that its dialog opens. When the picker's Date changes,
 * the bindable Date is updated and the entry text is rewritten using Format. Setting Date from
 * code or from a binding goes through updateDate, which pushes the value into the picker but fills
 * the entry only while it is empty. The Date getter reads the picker, so the picker holds the
 * current value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PriteTro.Controls;
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public partial class DateEntry : StackLayout
	{
		/// <summary>
		/// TwoWay mode lets a date chosen in the picker flow back to the bound source.
		/// </summary>
		public static BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DateEntry), default(DateTime), BindingMode.TwoWay, null, onpropertyChanged);

		private PumpedEntry entry;
		readonly DatePicker datePicker;
		readonly ImageButton imageButton;

		public DateTime Date
		{
			get => datePicker.Date;

			set { updateDate(value, true); }
		}

		/// <summary>
		/// Disables the picker for 250 ms and pins its height to its current rendered height.
		/// ConfigureAwait(true) resumes on the captured context before the picker is enabled again.
		/// </summary>
		public async Task UWP_Init()
		{
			this.datePicker.IsEnabled = false;
			this.datePicker.HeightRequest = this.datePicker.Height;
			await Task.Delay(250).ConfigureAwait(true);
			this.datePicker.IsEnabled = true;
		}

		static void onpropertyChanged(object bindable, object oldValue, object newValue)
		{
			(bindable as DateEntry).updateDate((DateTime)newValue);
		}

		/// <summary>
		/// When coreval is true, the value goes to the property and the picker. The entry is
		/// filled, through the recursive false call, only when it is empty and the value is not
		/// default(DateTime), so an unset date leaves the box blank. When coreval is false, only
		/// the entry text is written, formatted with Format.
		/// </summary>
		private void updateDate(DateTime value, bool coreval = true)
		{
			if (coreval)
			{
				// SetValue raises onpropertyChanged, which calls updateDate again. The bindable
				// property raises no change for an equal value, so that second pass does not
				// recurse further.
				this.SetValue(DateProperty, value);
				this.datePicker.Date = value;
				if(String.IsNullOrEmpty(entry.Text))
				{
					if (value != default(DateTime))
                    {
						updateDate(value, false);
						return;
                    }
				}
			}
			else
			{
				this.entry.Text = value.ToString(Format);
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

		/// <summary>
		/// Passed straight to DateTime.ToString. A null value gives the default date-time format.
		/// </summary>
		public string Format { get; set; }
		private string imageSource = "date_white.png";
		/// <summary>
		/// The setter also updates the button that already exists, not only the stored value.
		/// </summary>
		public string ImageSource { get => imageSource; set { imageSource = value; imageButton.Source = value; } }
		/// <summary>
		/// The picker's change handler resets the entry background only when it currently equals
		/// this color.
		/// </summary>
		public Color BadColor { get; set; } = Color.Red;

		public DateEntry()
		{
			this.Orientation = StackOrientation.Horizontal;
			this.Spacing = 10.00;
			this.entry = new PumpedEntry
			{
				WidthRequest = 140.00,
				StyleClass = this.ControlStyleClass,
				ClearButtonVisibility = ClearButtonVisibility.Never
			};
			this.entry.Focused += DateTimeEntry_Focused;
			this.entry.Unfocused += DateEntry_Unfocused;
			this.Children.Add(entry);

			imageButton = new ImageButton
			{
				Source = this.ImageSource,
				WidthRequest = 20,
				BackgroundColor=Color.Transparent
			};
			imageButton.Clicked += HiddenDateSelector_Clicked;
			this.Children.Add(imageButton);

			// A zero-sized but visible picker stays in the layout so it can take focus and open
			// its dialog without taking up space.
			datePicker = new DatePicker
			{
				IsEnabled = true,
				IsVisible = true,
				WidthRequest = 0,
				HeightRequest = 0,
			};
			this.datePicker.PropertyChanged += DatePicker_PropertyChanged;
			this.Children.Add(datePicker);
		}

		private void DateTimeEntry_Focused(object sender, FocusEventArgs e)
		{
			(sender as Entry).BackgroundColor = Color.Default;
		}

		private void HiddenDateSelector_Clicked(object sender, EventArgs e)
		{
			// Finds the picker through the sender's parent layout instead of using the field.
			var datePicker = (((sender as View).Parent as StackLayout).Children.First(child => child is DatePicker)) as DatePicker;
            datePicker.Focus();
		}

		void DatePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			// The picker's own property is also named Date, so nameof(Date) matches its change
			// notifications.
			if (args.PropertyName == nameof(Date))
			{
				if (this.entry.BackgroundColor == this.BadColor)
					this.entry.BackgroundColor = Color.Default;

				DateTime datetime = (sender as DatePicker).Date;
				this.SetValue(DateProperty, datetime);
				updateDate(datetime, false);
            }
        }
    }
}
