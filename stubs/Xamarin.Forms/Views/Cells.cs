// Stand-in for Xamarin.Forms: Cell, ViewCell, TextCell and EntryCell.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Xamarin.Forms
{
	/// <summary>
	/// Unlike the Xamarin.Forms Cell, this stub has no ContextActions.
	/// </summary>
	public abstract class Cell : Element
	{
		public const int DefaultCellHeight = 40;
		public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

		double _height = -1;

		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public double Height { get => _height; set { if (_height == value) return; OnPropertyChanging(); _height = value; OnPropertyChanged(); } }

		public event EventHandler Tapped;
		public event EventHandler Appearing;
		public event EventHandler Disappearing;

		protected internal virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);
		protected virtual void OnAppearing() => Appearing?.Invoke(this, EventArgs.Empty);
		protected virtual void OnDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);

		internal void SendAppearing() => OnAppearing();
		internal void SendDisappearing() => OnDisappearing();
	}

	[ContentProperty(nameof(View))]
	public class ViewCell : Cell
	{
		View _view;

		public View View
		{
			get => _view;
			set
			{
				if (_view == value)
					return;
				OnPropertyChanging();
				if (_view != null)
					RemoveLogicalChild(_view);
				_view = value;
				if (_view != null)
					AddLogicalChild(_view);
				OnPropertyChanged();
			}
		}
	}

	public class TextCell : Cell
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
		/// <summary>
		/// Unlike the Xamarin.Forms TextCell, this stub has no DetailColor property.
		/// </summary>
		public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), null);
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TextCell), Color.Default);
		/// <summary>
		/// In Xamarin.Forms, setting Command also sets IsEnabled from CanExecute and follows
		/// CanExecuteChanged. In this stub a command does not change IsEnabled, and CanExecute is
		/// checked only when the cell is tapped.
		/// </summary>
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TextCell), null);
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TextCell), null);

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

		protected internal override void OnTapped()
		{
			base.OnTapped();
			var cmd = Command;
			if (cmd != null && cmd.CanExecute(CommandParameter))
				cmd.Execute(CommandParameter);
		}
	}

	public class EntryCell : Cell
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(EntryCell), null, BindingMode.TwoWay);
		public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(EntryCell), null);
		public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(EntryCell), null);
		public static readonly BindableProperty LabelColorProperty = BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(EntryCell), Color.Default);
		public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(EntryCell), Keyboard.Default);
		public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(EntryCell), TextAlignment.Start);
		public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(EntryCell), TextAlignment.Center);

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
		public Color LabelColor { get => (Color)GetValue(LabelColorProperty); set => SetValue(LabelColorProperty, value); }
		public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }

		public event EventHandler Completed;

		// Host entry point: the user finished typing in the cell.
		public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
	}
}
