/*
 * Button with an on/off state held in the bindable IsToggled. Each change raises Toggled and moves
 * the visual state to "ToggledOn" or "ToggledOff".
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriteTro.Controls
{
    class ToggleButton : Button
	{
		public event EventHandler<ToggledEventArgs> Toggled;
		private bool _isToggled;

        public bool Releasable { get; set; }

        public ToggleButton() : this(false)
		{
		}

		/// <summary>
		/// When overrideClick is false, a click turns the button on, and turns it off only if
		/// Releasable is set. When it is true, the owner handles clicks.
		/// </summary>
		public ToggleButton(bool overrideClick = false)
		{
			if (!overrideClick)
			{
				this.Clicked += (sender, args) =>
				{
					if(this.Releasable || !this.IsToggled)
						IsToggled = !IsToggled;
				};
			}
		}

		public bool IsToggled
		{
			get => (bool)GetValue(IsToggledProperty);
			set
			{
				// _isToggled mirrors the property so that OnParentSet can apply the right visual
				// state when the button is added to a layout.
				_isToggled = value;
				SetValue(IsToggledProperty, value);
			}
		}

		protected override void OnParentSet()
		{
			base.OnParentSet();
			VisualStateManager.GoToState(this, _isToggled ? "ToggledOn" : "ToggledOff");
        }

		public void SetToggle(bool toggle)
		{
			IsToggled = toggle;
		}

		/// <summary>
		/// Runs only when the value actually changes, so setting the same state again raises no
		/// Toggled event.
		/// </summary>
		static void OnIsToggledChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (ToggleButton)bindable;
			bool value = (bool)newValue;
			control._isToggled = value;
			control.Toggled?.Invoke(control, new ToggledEventArgs(value));
			VisualStateManager.GoToState(control, value ? "ToggledOn" : "ToggledOff");
        }

		public static BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(ToggleButton), false, propertyChanged: OnIsToggledChanged);

    }
}
