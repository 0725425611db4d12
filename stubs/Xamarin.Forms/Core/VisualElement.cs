// Stand-in for Xamarin.Forms: VisualElement, View, GestureRecognizer base, FocusEventArgs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public bool IsFocused { get; }
        public VisualElement VisualElement { get; }
    }

    [Flags]
    public enum MeasureFlags { None = 0, IncludeMargins = 1 }

    public partial class VisualElement : NavigableElement, IResourcesProvider
    {
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true,
            propertyChanged: (b, o, n) => { var v = (VisualElement)b; if (!(bool)n && v.IsFocused) v.Unfocus(); v.ChangeVisualState(); });
        static readonly BindablePropertyKey XPropertyKey = BindableProperty.CreateReadOnly(nameof(X), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty XProperty = XPropertyKey.BindableProperty;
        static readonly BindablePropertyKey YPropertyKey = BindableProperty.CreateReadOnly(nameof(Y), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty YProperty = YPropertyKey.BindableProperty;
        static readonly BindablePropertyKey WidthPropertyKey = BindableProperty.CreateReadOnly(nameof(Width), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty WidthProperty = WidthPropertyKey.BindableProperty;
        static readonly BindablePropertyKey HeightPropertyKey = BindableProperty.CreateReadOnly(nameof(Height), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightProperty = HeightPropertyKey.BindableProperty;
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true,
            propertyChanged: (b, o, n) => ((VisualElement)b).InvalidateMeasureInternal());
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d,
            coerceValue: (b, v) => Math.Min(1, Math.Max(0, (double)v)));
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d,
            propertyChanged: (b, o, n) => ((VisualElement)b).InvalidateMeasureInternal());
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d,
            propertyChanged: (b, o, n) => ((VisualElement)b).InvalidateMeasureInternal());
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d);
        static readonly BindablePropertyKey IsFocusedPropertyKey = BindableProperty.CreateReadOnly(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty IsFocusedProperty = IsFocusedPropertyKey.BindableProperty;
        public static readonly BindableProperty FlowDirectionProperty = BindableProperty.Create(nameof(FlowDirection), typeof(FlowDirection), typeof(VisualElement), FlowDirection.MatchParent);

        static VisualElement focused;
        ResourceDictionary resources;
        AttachedCollection<TriggerBase> triggers;
        AttachedCollection<Behavior> behaviors;
        List<TriggerBase> styleTriggers = new List<TriggerBase>();
        List<Behavior> styleBehaviors = new List<Behavior>();

        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double X { get => (double)GetValue(XProperty); private set => SetValue(XPropertyKey, value); }
        public double Y { get => (double)GetValue(YProperty); private set => SetValue(YPropertyKey, value); }
        public double Width { get => (double)GetValue(WidthProperty); private set => SetValue(WidthPropertyKey, value); }
        public double Height { get => (double)GetValue(HeightProperty); private set => SetValue(HeightPropertyKey, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public bool IsFocused => (bool)GetValue(IsFocusedProperty);
        public FlowDirection FlowDirection { get => (FlowDirection)GetValue(FlowDirectionProperty); set => SetValue(FlowDirectionProperty, value); }

        public Rectangle Bounds
        {
            get => new Rectangle(X, Y, Width, Height);
            private set
            {
                if (value == Bounds) return;
                bool sizeChanged = value.Width != Width || value.Height != Height;
                X = value.X; Y = value.Y; Width = value.Width; Height = value.Height;
                if (sizeChanged) SizeAllocated(value.Width, value.Height);
            }
        }

        public event EventHandler SizeChanged;
        public event EventHandler MeasureInvalidated;
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;

        public ResourceDictionary Resources
        {
            get
            {
                if (resources == null) { resources = new ResourceDictionary(); resources.ValuesChanged += OnResourcesValuesChanged; }
                return resources;
            }
            set
            {
                if (resources == value) return;
                OnPropertyChanging();
                if (resources != null) resources.ValuesChanged -= OnResourcesValuesChanged;
                resources = value;
                if (resources != null) resources.ValuesChanged += OnResourcesValuesChanged;
                OnPropertyChanged();
                RefreshResources();
            }
        }
        bool IResourcesProvider.IsResourcesCreated => resources != null;
        void OnResourcesValuesChanged(object sender, EventArgs e) => RefreshResources();

        public IList<TriggerBase> Triggers
        {
            get
            {
                if (triggers == null) { triggers = new AttachedCollection<TriggerBase>(); triggers.AttachTo(this); }
                return triggers;
            }
        }

        public IList<Behavior> Behaviors
        {
            get
            {
                if (behaviors == null) { behaviors = new AttachedCollection<Behavior>(); behaviors.AttachTo(this); }
                return behaviors;
            }
        }

        internal void SetStyleTriggersAndBehaviors(List<TriggerBase> newTriggers, List<Behavior> newBehaviors)
        {
            foreach (IAttachedObject t in styleTriggers.Except(newTriggers).ToList()) t.DetachFrom(this);
            foreach (IAttachedObject t in newTriggers.Except(styleTriggers).ToList()) t.AttachTo(this);
            foreach (IAttachedObject b in styleBehaviors.Except(newBehaviors).ToList()) b.DetachFrom(this);
            foreach (IAttachedObject b in newBehaviors.Except(styleBehaviors).ToList()) b.AttachTo(this);
            styleTriggers = newTriggers;
            styleBehaviors = newBehaviors;
        }

        /// <summary>
        /// This stub sets IsFocused itself and uses the static focused field to unfocus the element
        /// that held focus before. In Xamarin.Forms, Focus raises a request to the platform and
        /// returns whatever the platform reports.
        /// </summary>
        public bool Focus()
        {
            if (!IsEnabled) return false;
            if (IsFocused) return true;
            if (focused != null && focused != this) focused.Unfocus();
            focused = this;
            SetValue(IsFocusedPropertyKey, true);
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            ChangeVisualState();
            return true;
        }

        /// <summary>
        /// Here focus is cleared directly, and no request goes to the platform as it does in
        /// Xamarin.Forms.
        /// </summary>
        public void Unfocus()
        {
            if (!IsFocused) return;
            if (focused == this) focused = null;
            SetValue(IsFocusedPropertyKey, false);
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
            ChangeVisualState();
        }

        protected internal virtual void ChangeVisualState()
        {
            if (!IsSet(VisualStateManager.VisualStateGroupsProperty)) return;
            if (!IsEnabled) VisualStateManager.GoToState(this, VisualStateManager.CommonStates.Disabled);
            else if (IsFocused) VisualStateManager.GoToState(this, VisualStateManager.CommonStates.Focused);
            else VisualStateManager.GoToState(this, VisualStateManager.CommonStates.Normal);
        }

        public void Layout(Rectangle bounds) => Bounds = bounds;

        void SizeAllocated(double width, double height)
        {
            OnSizeAllocated(width, height);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSizeAllocated(double width, double height) { }

        /// <summary>
        /// WidthRequest and HeightRequest replace only the requested size here. MinimumWidthRequest
        /// and MinimumHeightRequest are never applied, so the minimum size from OnMeasure passes
        /// through unchanged. Xamarin.Forms also sets the minimum size from those properties.
        /// </summary>
        public virtual SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            var r = OnMeasure(widthConstraint, heightConstraint);
            if (WidthRequest >= 0) r.Request = new Size(WidthRequest, r.Request.Height);
            if (HeightRequest >= 0) r.Request = new Size(r.Request.Width, HeightRequest);
            if ((flags & MeasureFlags.IncludeMargins) != 0 && this is View v)
                r.Request = new Size(r.Request.Width + v.Margin.HorizontalThickness, r.Request.Height + v.Margin.VerticalThickness);
            return r;
        }

        /// <summary>
        /// This stub returns fixed sizes instead of asking the platform for the native size as
        /// Xamarin.Forms does. With an infinite width constraint and any height constraint, the
        /// request is 80×40 and the minimum is 40×40.
        /// </summary>
        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double w = double.IsInfinity(widthConstraint) ? 80 : widthConstraint, h = 40;
            return new SizeRequest(new Size(w, h), new Size(Math.Min(w, 40), h));
        }

        /// <summary>
        /// The default OnMeasure above never calls this method, so an override of OnSizeRequest has
        /// no effect on Measure here. In Xamarin.Forms, the default OnMeasure delegates to
        /// OnSizeRequest.
        /// </summary>
        [Obsolete("OnSizeRequest is obsolete as of version 2.2.0. Please use OnMeasure instead.")]
        protected virtual SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint) => OnMeasure(widthConstraint, heightConstraint);

        protected void InvalidateMeasure() => InvalidateMeasureInternal();

        /// <summary>
        /// This stub only raises MeasureInvalidated with empty event arguments. It clears no cached
        /// measurements and passes no reason for the invalidation, unlike Xamarin.Forms.
        /// </summary>
        internal void InvalidateMeasureInternal()
        {
            MeasureInvalidated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both methods are empty in this stub. Xamarin.Forms tracks batching and raises a
        /// notification when the batch is committed.
        /// </summary>
        public void BatchBegin() { }
        public void BatchCommit() { }
    }

    public interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged { }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
        public GestureRecognizer() { }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness),
            propertyChanged: (b, o, n) => ((View)b).InvalidateMeasureInternal());
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill,
            propertyChanged: (b, o, n) => ((View)b).InvalidateMeasureInternal());
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill,
            propertyChanged: (b, o, n) => ((View)b).InvalidateMeasureInternal());

        readonly ObservableCollection<IGestureRecognizer> gestureRecognizers = new ObservableCollection<IGestureRecognizer>();

        protected internal View()
        {
            gestureRecognizers.CollectionChanged += (s, e) =>
            {
                if (e.OldItems != null) foreach (var g in e.OldItems.OfType<Element>()) if (g.Parent == this) g.Parent = null;
                if (e.NewItems != null) foreach (var g in e.NewItems.OfType<Element>()) g.Parent = this;
            };
        }

        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public IList<IGestureRecognizer> GestureRecognizers => gestureRecognizers;

        internal override IEnumerable<Element> OtherChildren => gestureRecognizers.OfType<Element>();
    }
}
