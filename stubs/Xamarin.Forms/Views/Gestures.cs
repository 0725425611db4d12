// Stand-in for Xamarin.Forms: gesture recognizers (tap, pan) and their event args.
using System;
using System.Windows.Input;

namespace Xamarin.Forms
{
	/// <summary>
	/// Tap and pan recognizers that the host drives through SendTapped and SendPan. These raise
	/// Tapped, after running Command when it can execute, and PanUpdated with the given totals.
	/// </summary>
	public enum GestureStatus { Started = 0, Running = 1, Completed = 2, Canceled = 3 }

	public class TappedEventArgs : EventArgs
	{
		public TappedEventArgs(object parameter) { Parameter = parameter; }
		public object Parameter { get; }
	}

	public sealed class TapGestureRecognizer : GestureRecognizer
	{
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);
		public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);

		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }

		public event EventHandler Tapped;

		// Host entry point: the view carrying this recognizer was tapped (NumberOfTapsRequired times).
		public void SendTapped(View sender)
		{
			var cmd = Command;
			if (cmd != null && cmd.CanExecute(CommandParameter))
				cmd.Execute(CommandParameter);
			Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
		}
	}

	public class PanUpdatedEventArgs : EventArgs
	{
		public PanUpdatedEventArgs(GestureStatus type, int gestureId) : this(type, gestureId, 0, 0) { }
		public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly)
		{
			StatusType = type;
			GestureId = gestureId;
			TotalX = totalx;
			TotalY = totaly;
		}
		public GestureStatus StatusType { get; }
		public int GestureId { get; }
		public double TotalX { get; }
		public double TotalY { get; }
	}

	public class PanGestureRecognizer : GestureRecognizer
	{

		public event EventHandler<PanUpdatedEventArgs> PanUpdated;

		// Host entry point: one step of a pan (drag) on the view carrying this recognizer.
		public void SendPan(View sender, GestureStatus status, double totalX, double totalY, int gestureId = 0) =>
			PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(status, gestureId, totalX, totalY));
	}
}
