// Stand-in for Xamarin.Forms: BaseMenuItem, MenuItem, ToolbarItem.
using System;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public abstract class BaseMenuItem : NavigableElement
    {
    }

    public class MenuItem : BaseMenuItem
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem), null,
            propertyChanging: (b, o, n) => ((MenuItem)b).CommandChanging((ICommand)o),
            propertyChanged: (b, o, n) => ((MenuItem)b).CommandChanged((ICommand)n));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuItem), null,
            propertyChanged: (b, o, n) => ((MenuItem)b).UpdateCanExecute());
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), null);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(MenuItem), true);
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);

        bool commandCanExecute = true;

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty) && commandCanExecute; set => SetValue(IsEnabledProperty, value); }

        public event EventHandler Clicked;

        protected virtual void OnClicked() => Clicked?.Invoke(this, EventArgs.Empty);

        // Host contract: the user taps the item (Clicked, then Command with CommandParameter).
        public void Activate()
        {
            if (!IsEnabled) return;
            OnClicked();
            var cmd = Command;
            if (cmd != null && cmd.CanExecute(CommandParameter)) cmd.Execute(CommandParameter);
        }

        void CommandChanging(ICommand old)
        {
            if (old != null) old.CanExecuteChanged -= OnCanExecuteChanged;
        }

        void CommandChanged(ICommand cmd)
        {
            if (cmd != null) cmd.CanExecuteChanged += OnCanExecuteChanged;
            UpdateCanExecute();
        }

        void OnCanExecuteChanged(object sender, EventArgs e) => UpdateCanExecute();

        void UpdateCanExecute()
        {
            var c = Command == null || Command.CanExecute(CommandParameter);
            if (c == commandCanExecute) return;
            commandCanExecute = c;
            OnPropertyChanged(nameof(IsEnabled));
        }
    }

    public class ToolbarItem : MenuItem
    {
        public static readonly BindableProperty OrderProperty = BindableProperty.Create(nameof(Order), typeof(ToolbarItemOrder), typeof(ToolbarItem), ToolbarItemOrder.Default);
        public static readonly BindableProperty PriorityProperty = BindableProperty.Create(nameof(Priority), typeof(int), typeof(ToolbarItem), 0);

        public ToolbarItem() { }

        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            if (activated == null) throw new ArgumentNullException(nameof(activated));
            Text = name;
            IconImageSource = icon;
            Clicked += (s, e) => activated();
            Order = order;
            Priority = priority;
        }

        [Obsolete("Name is obsolete as of version 1.3.0. Please use Text instead.")]
        public string Name { get => Text; set => Text = value; }

        public ToolbarItemOrder Order { get => (ToolbarItemOrder)GetValue(OrderProperty); set => SetValue(OrderProperty, value); }
        public int Priority { get => (int)GetValue(PriorityProperty); set => SetValue(PriorityProperty, value); }
    }
}
