// Stand-in for Xamarin.Forms: RefreshView.
using System;
using System.Windows.Input;

namespace Xamarin.Forms
{
	/// <summary>
	/// A content view with a two-way IsRefreshing, a Command and its parameter, and a Refreshing
	/// event, all tied together by the IsRefreshing change callback.
	/// </summary>
	[ContentProperty(nameof(Content))]
	public class RefreshView : ContentView
	{
		public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(RefreshView), false, BindingMode.TwoWay,
			propertyChanged: (b, o, n) => { if ((bool)n) ((RefreshView)b).OnRefreshingStarted(); });
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(RefreshView), null);
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(RefreshView), null);

		public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

		public event EventHandler Refreshing;

		// As on a device, IsRefreshing becoming true (by the user's pull or by code) runs Command and Refreshing.
		void OnRefreshingStarted()
		{
			var cmd = Command;
			if (cmd != null && cmd.CanExecute(CommandParameter))
				cmd.Execute(CommandParameter);
			Refreshing?.Invoke(this, EventArgs.Empty);
		}
	}
}
