// Stand-in for Xamarin.Forms: CheckBox, Switch, ProgressBar, ActivityIndicator and their event args.
using System;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	/// <summary>
	/// Check box, switch, progress bar and busy indicator views. IsChecked and IsToggled are
	/// two-way and raise their event with the new value on each change. Progress is clamped to
	/// 0..1, so 1.5 is stored as 1.
	/// </summary>
	public class CheckedChangedEventArgs : EventArgs
	{
		public CheckedChangedEventArgs(bool value) { Value = value; }
		public bool Value { get; }
	}

	public class ToggledEventArgs : EventArgs
	{
		public ToggledEventArgs(bool value) { Value = value; }
		public bool Value { get; }
	}

	public class CheckBox : View
	{
		public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
			propertyChanged: (b, o, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n)));
		public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(CheckBox), Color.Default);

		public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

		public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
	}

	public class Switch : View
	{
		public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay,
			propertyChanged: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
		public static readonly BindableProperty OnColorProperty = BindableProperty.Create(nameof(OnColor), typeof(Color), typeof(Switch), Color.Default);
		public static readonly BindableProperty ThumbColorProperty = BindableProperty.Create(nameof(ThumbColor), typeof(Color), typeof(Switch), Color.Default);

		public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
		public Color OnColor { get => (Color)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }
		public Color ThumbColor { get => (Color)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }

		public event EventHandler<ToggledEventArgs> Toggled;
	}

	/// <summary>
	/// Unlike Xamarin.Forms, this ProgressBar has no ProgressTo for animating Progress.
	/// </summary>
	public class ProgressBar : View
	{
		public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressBar), 0d,
			coerceValue: (b, v) => Math.Min(1, Math.Max(0, (double)v)));
		public static readonly BindableProperty ProgressColorProperty = BindableProperty.Create(nameof(ProgressColor), typeof(Color), typeof(ProgressBar), Color.Default);

		public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
		public Color ProgressColor { get => (Color)GetValue(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }

	}

	public class ActivityIndicator : View
	{
		public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(ActivityIndicator), false);
		public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(ActivityIndicator), Color.Default);

		public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
	}
}
