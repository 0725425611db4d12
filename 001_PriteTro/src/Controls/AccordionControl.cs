/*
 * Builds a collapsible panel: a tap on AccordionImg toggles AccordionPanel, fading it in or out
 * while turning the image 180 degrees. Four bindable properties forward their values straight into
 * the panel and title label through static change handlers. When IsVisiblePanel starts false, the
 * items are detached and reattached on the first expand, tracked by itemsLoaded.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using static PriteTro.CollectionStuff.Data.Collection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class AccordionControl : ContentView
  {	
    public AccordionControl()
    {    
      InitializeComponent();
			// InitializeComponent must run first, since it creates AccordionImg, which this line
			// wires to the tap handler.
			AccordionImg.GestureRecognizers.Add(TapActionAccordion());
    }
  
		public static readonly BindableProperty TitleTextLabelProperty =
		  BindableProperty.Create("TitleTextLabel", typeof(string), typeof(AccordionControl), default(string), BindingMode.TwoWay, propertyChanged: OnTitleTextLabelChanged);
		public static readonly BindableProperty TemplateStackLayoutProperty =
		  BindableProperty.Create("TemplateStackLayout", typeof(DataTemplate), typeof(AccordionControl), default(DataTemplate), BindingMode.TwoWay, propertyChanged: OnTemplateStackLayoutChanged);

		/// <summary>
		/// Defaults to true, so the panel starts expanded unless a binding sets it false; every
		/// change directly shows or hides AccordionPanel.
		/// </summary>
		public static readonly BindableProperty IsVisiblePanelProperty =
		  BindableProperty.Create("IsVisiblePanel", typeof(Boolean), typeof(AccordionControl), defaultValue: true, BindingMode.TwoWay, propertyChanged: OnIsVisiblePanelChanged);
		public static readonly BindableProperty SourceStackLayoutProperty =
		  BindableProperty.Create("SourceStackLayout", typeof(System.Collections.IEnumerable), typeof(AccordionControl), default(System.Collections.IEnumerable), BindingMode.TwoWay, propertyChanged: OnSourceStackLayoutChanged);


		static void OnIsVisiblePanelChanged(BindableObject bindable, object oldValue, object newValue) =>
		((AccordionControl)bindable).AccordionPanel.IsVisible = (bool)newValue;

		static void OnTemplateStackLayoutChanged(BindableObject bindable, object oldValue, object newValue) =>
		BindableLayout.SetItemTemplate(((AccordionControl)bindable).AccordionPanel, (DataTemplate)newValue);

		static void OnSourceStackLayoutChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var ctl = (AccordionControl)bindable;
			// The new value is cast to ObservableCollection<CellDynamicBinding>, so any other
			// IEnumerable assigned here throws InvalidCastException, while null passes the cast
			// and clears the items.
			BindableLayout.SetItemsSource(ctl.AccordionPanel, (System.Collections.ObjectModel.ObservableCollection<CellDynamicBinding>)newValue);
			// -1 removes any fixed height, such as the 0 left by a collapse, so the panel sizes to
			// its new items.
			ctl.AccordionPanel.HeightRequest = -1;
		}

	  /// <summary>
	  /// Set to true after the first deferred load in ActionAccordion, so that load happens at most
	  /// once per control.
	  /// </summary>
	  private bool itemsLoaded;

		static void OnTitleTextLabelChanged(BindableObject bindable, object oldValue, object newValue) =>
    ((AccordionControl)bindable).AccordionTitleText.Text = newValue?.ToString();

		public bool IsVisiblePanel
		{
			get => (Boolean)GetValue(IsVisiblePanelProperty);
			set => SetValue(IsVisiblePanelProperty, value);
		}

		public DataTemplate TemplateStackLayout
		{
			get => (DataTemplate)GetValue(TemplateStackLayoutProperty);
			set => SetValue(TemplateStackLayoutProperty, value);
		}

		public IEnumerable SourceStackLayout
		{
			get => (IEnumerable)GetValue(SourceStackLayoutProperty);
			set => SetValue(SourceStackLayoutProperty, value);
		}

		public string TitleTextLabel
		{
			// Returns null while no title has been set, because the property's default is null.
			get => GetValue(TitleTextLabelProperty)?.ToString();
			set => SetValue(TitleTextLabelProperty, value);
		}

		[SuppressMessage("Redundancy", "RCS1163:Unused parameter.", Justification = "<Pending>")]
  public async void ActionAccordion(object data, EventArgs e)
    {
      if (AccordionPanel!=null)
      {
        if (AccordionPanel.IsVisible)
        {
          // Fade and rotation run together over 100 ms, and the panel is hidden only after both
          // finish, so the fade stays visible.
          await Task.WhenAll(
               AccordionPanel.FadeTo(0, 100, Xamarin.Forms.Easing.SinIn),
                AccordionImg.RelRotateTo(180, 100)
              );

          AccordionPanel.IsVisible = false;
          // Height 0 with IsVisible false collapses the space; the expand branch resets it to -1.
          AccordionPanel.HeightRequest = 0;
        }
        else
        {
					// Only when the panel started collapsed and nothing is loaded yet: source and
					// template are detached, the panel is shown, then both are attached again, so
					// the items are built while the panel is visible.
					if (!IsVisiblePanel && !itemsLoaded)
					{
						BindableLayout.SetItemsSource(AccordionPanel, null);
						BindableLayout.SetItemTemplate(AccordionPanel, null);
					}
					AccordionPanel.HeightRequest = -1;
          AccordionPanel.IsVisible = true;
					if (!IsVisiblePanel && !itemsLoaded)
					{
						BindableLayout.SetItemsSource(AccordionPanel, SourceStackLayout);
						BindableLayout.SetItemTemplate(AccordionPanel, TemplateStackLayout);
						itemsLoaded = true;
					}
          // RelRotateTo adds 180 degrees on each toggle, so the image turns 0 to 180 on collapse
          // and 180 to 360 on expand, ending as it began.
          Task.WhenAll(
               AccordionPanel.FadeTo(1, 200,Xamarin.Forms.Easing.SinIn),
               AccordionImg.RelRotateTo(180,100)
              );

        }
      }
     }

     /// <summary>
     /// Each tap calls ActionAccordion with the recognizer as sender.
     /// </summary>
     public TapGestureRecognizer TapActionAccordion()
     {
  
        var tap = new TapGestureRecognizer
        {
          CommandParameter = "",
       };
        tap.Tapped += ActionAccordion;
       
        return tap;
     }

   
  }
}
