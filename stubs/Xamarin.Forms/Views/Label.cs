// Stand-in for Xamarin.Forms: Label, Span, FormattedString and TextType.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
	public enum TextType { Text, Html }

	[ContentProperty(nameof(Text))]
	public class Label : View
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label), null,
			propertyChanged: (b, o, n) => { if (n != null) ((Label)b).FormattedText = null; });
		public static readonly BindableProperty FormattedTextProperty = BindableProperty.Create(nameof(FormattedText), typeof(FormattedString), typeof(Label), null,
			propertyChanged: (b, o, n) => ((Label)b).OnFormattedTextChanged((FormattedString)o, (FormattedString)n));
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label), Color.Default);
		/// <summary>
		/// FontSize starts at a fixed 14 in this stub, unlike Xamarin.Forms, which takes its
		/// default font size from the platform's default named size.
		/// </summary>
		public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), 14d);
		public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Label), FontAttributes.None);
		public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(Label), TextAlignment.Start);
		public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(Label), TextAlignment.Start);
		public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(Label), LineBreakMode.WordWrap);
		public static readonly BindableProperty MaxLinesProperty = BindableProperty.Create(nameof(MaxLines), typeof(int), typeof(Label), -1);
		public static readonly BindableProperty TextTypeProperty = BindableProperty.Create(nameof(TextType), typeof(TextType), typeof(Label), TextType.Text);
		public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Label), default(Thickness));

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public FormattedString FormattedText { get => (FormattedString)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
		public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
		public int MaxLines { get => (int)GetValue(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }
		public TextType TextType { get => (TextType)GetValue(TextTypeProperty); set => SetValue(TextTypeProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

		void OnFormattedTextChanged(FormattedString oldValue, FormattedString newValue)
		{
			if (oldValue != null)
			{
				oldValue.SpansChanged -= OnSpansChanged;
				oldValue.Parent = null;
			}
			if (newValue != null)
			{
				newValue.Parent = this;
				BindableObject.SetInheritedBindingContext(newValue, BindingContext);
				newValue.SpansChanged += OnSpansChanged;
				if (Text != null)
					Text = null;
			}
		}

		void OnSpansChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(FormattedText));

		internal override IEnumerable<Element> OtherChildren => FormattedText != null ? base.OtherChildren.Concat(new Element[] { FormattedText }) : base.OtherChildren;
	}

	[ContentProperty(nameof(Text))]
	public class Span : Element
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Span), "", propertyChanged: Changed);
		public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(Span), Color.Default, propertyChanged: Changed);
		public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Span), 14d, propertyChanged: Changed);
		public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Span), FontAttributes.None, propertyChanged: Changed);
		/// <summary>
		/// Style has no change callback, so restyling a span raises no SpanChanged and neither the
		/// owning FormattedString nor the Label hears of it; in Xamarin.Forms the FormattedString
		/// passes on a change to any property of its spans.
		/// </summary>
		public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(Span), null);

		static void Changed(BindableObject b, object o, object n) => ((Span)b).Changed();
		internal event EventHandler SpanChanged;
		void Changed() => SpanChanged?.Invoke(this, EventArgs.Empty);

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

		readonly ObservableCollection<IGestureRecognizer> _gestures = new ObservableCollection<IGestureRecognizer>();

		public Span()
		{
			_gestures.CollectionChanged += (s, e) =>
			{
				if (e.NewItems != null)
					foreach (var g in e.NewItems.OfType<Element>())
						g.Parent = this;
			};
		}

		public IList<IGestureRecognizer> GestureRecognizers => _gestures;

		internal override IEnumerable<Element> OtherChildren => _gestures.OfType<Element>();
	}

	[ContentProperty(nameof(Spans))]
	public class FormattedString : Element
	{
		readonly ObservableCollection<Span> _spans = new ObservableCollection<Span>();

		public FormattedString()
		{
			_spans.CollectionChanged += OnCollectionChanged;
		}

		public IList<Span> Spans => _spans;

		internal event EventHandler SpansChanged;

		void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
				foreach (Span s in e.OldItems)
				{
					s.SpanChanged -= OnSpanChanged;
					s.Parent = null;
				}
			if (e.NewItems != null)
				foreach (Span s in e.NewItems)
				{
					s.Parent = this;
					BindableObject.SetInheritedBindingContext(s, BindingContext);
					s.SpanChanged += OnSpanChanged;
				}
			OnPropertyChanged(nameof(Spans));
			SpansChanged?.Invoke(this, EventArgs.Empty);
		}

		void OnSpanChanged(object sender, EventArgs e) => SpansChanged?.Invoke(this, EventArgs.Empty);

		internal override IEnumerable<Element> OtherChildren => _spans;

		public override string ToString() => string.Concat(_spans.Select(s => s.Text));

		public static explicit operator string(FormattedString formatted) => formatted?.ToString();
		public static implicit operator FormattedString(string text) => new FormattedString { Spans = { new Span { Text = text } } };
	}
}
