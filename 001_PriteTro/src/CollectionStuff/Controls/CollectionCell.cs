/*
 * Renders one DataElement as the scrollable content of a list cell, rebuilding whenever
 * ColumnsSource is assigned. When XAMLTemplate is non-empty, the template is wrapped in a
 * ContentView that declares the dynamic converters as resources, loaded into this view, and bound
 * to a CellDynamicBinding around the element. Otherwise a one-row Grid gets one control per column
 * meant for the list view, and its buttons route clicks through Button_Clicked to
 * CollectionTools.ProcessCommand along with the current element. XAMLTemplate and ImageCacher are
 * only read during a rebuild, so they must be set before ColumnsSource.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.CollectionStuff.Controls
{
  public class CollectionCell : ScrollView
  {


    /// <summary>
    /// Hides ScrollView.Content behind a private setter, so only Populate decides what the cell
    /// shows; outside code can still read it.
    /// </summary>
    public new View Content { get => base.Content; private set => base.Content = value; }

    public static readonly BindableProperty ColumnsSourceProperty = BindableProperty.Create(nameof(ColumnsSource), typeof(DataElement), typeof(CollectionCell), default(DataElement), propertyChanged: OnColumnsSourceChanged, defaultBindingMode: BindingMode.OneWay);
    public DataElement ColumnsSource { get => (DataElement)GetValue(ColumnsSourceProperty); set => SetValue(ColumnsSourceProperty, value); }


    /// <summary>
    /// XAMLTemplate has no change callback, so a new template takes effect only at the next
    /// ColumnsSource change.
    /// </summary>
    public static readonly BindableProperty XAMLTemplateProperty = BindableProperty.Create(nameof(XAMLTemplate), typeof(string), typeof(CollectionCell), null, defaultBindingMode: BindingMode.OneWay);
    public string XAMLTemplate { get => (string)GetValue(XAMLTemplateProperty); set => SetValue(XAMLTemplateProperty, value); }
    /// <summary>
    /// Every new ColumnsSource, including null, rebuilds the content at once.
    /// </summary>
    private static void OnColumnsSourceChanged(BindableObject bindable, object oldValue, object newValue) => (bindable as CollectionCell).Populate((DataElement)newValue);

    public static readonly BindableProperty ImageCacherProperty = BindableProperty.Create(nameof(ImageCacher), typeof(ImageCacher), typeof(CollectionCell), default(ImageCacher), defaultBindingMode: BindingMode.OneWay);
    public ImageCacher ImageCacher { get => (ImageCacher)GetValue(ImageCacherProperty); set => SetValue(ImageCacherProperty, value); }

    private void Populate(DataElement dataElement)
    {
      if (dataElement == null)
        Content = null;
      else
      {
        string xp;
        if (!string.IsNullOrEmpty(xp = XAMLTemplate))
        {
          // Wraps the fragment in a ContentView root whose resources register the converters under
          // the keys the template refers to, such as DynamicField or MathField. The fragment is
          // appended after the resources, inside that root.
          xp = $@"<ContentView xmlns=""http://xamarin.com/schemas/2014/forms"" xmlns:x=""http://schemas.microsoft.com/winfx/2009/xaml"" xmlns:d=""http://xamarin.com/schemas/2014/forms/design"" xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006"" mc:Ignorable=""d"" xmlns:C=""clr-namespace:PriteTro.CollectionStuff.Converters""><ContentView.Resources><ResourceDictionary><C:MathField x:Key=""MathField""/><C:CollectionDynamicFieldGetter x:Key=""DynamicField""/><C:CollectionDynamicImageGetter x:Key=""DynamicImageField""/><C:CollectionDynamicHasNothingChecker x:Key=""DynamicCheckIfHasNothing""/><C:CollectionDynamicHasSomethingChecker x:Key=""DynamicCheckIfHasSomething""/></ResourceDictionary></ContentView.Resources>{xp}</ContentView>";
          try
          {
            // The binding context is set only after loading succeeds; a load error shows its
            // message in a dark red label, and no binding context is assigned.
            this.LoadFromXaml(xp);
            BindingContext = new CellDynamicBinding(dataElement);
          }
          catch (Exception ex)
          {
            Content = new Label()
            {
              BackgroundColor = Color.DarkRed,
              TextColor = Color.LightYellow,
              Text = ex.Message
            };
          }



        }
        else
        {
          var g = new Grid();

          g.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(40) });
          if (dataElement.CollectionColumns != null)
          {
            int col = 0;
            foreach (var item in dataElement.CollectionColumns)
            {
              // Only columns with no Residence, or one containing "@listview", appear. col counts
              // included columns only, so skipped ones leave no gap in the grid.
              if (item.Residence == null || item.Residence.Contains("@listview"))
              {
                var colDef = new ColumnDefinition();
                if (item.Width != null)
                {
                  // A width of "25%" becomes Star 0.25 and "120" becomes 120 units; unparsable
                  // text keeps the ColumnDefinition default.
                  if (item.Width.EndsWith("%") && double.TryParse(item.Width.Substring(0, item.Width.Length - 1), out double value))
                    colDef.Width = new GridLength(value / 100, GridUnitType.Star);

                  else if (double.TryParse(item.Width, out double wVal))
                    colDef.Width = wVal;
                }

                g.ColumnDefinitions.Add(colDef);


                var val = dataElement.GetValue(item.Id);


                View ctrl;
                
                switch (item.Type)
                {
                  // An empty value gives an icon button, and any other value gives a text button
                  // showing it. A null or "@"-prefixed Command is passed through as is; any other
                  // Command is read as a column id, and that column's value in this element
                  // becomes the parameter.
                  case CollectionType.Button:
                    if (string.IsNullOrEmpty(val))
                    {
                      ctrl = new ImageButton()
                      {

                        Source = "arrow_right.png"
                        ,
                        CommandParameter = item.Command == null || item.Command.StartsWith("@") ? item.Command : dataElement.GetValue(item.Command),
                      };
                      (ctrl as ImageButton).Clicked += Button_Clicked;
                    }
                    else
                    {
                      ctrl = new Button()
                      {
                        Text = val,
                        CommandParameter = item.Command == null || item.Command.StartsWith("@") ? item.Command : dataElement.GetValue(item.Command),
                      };
                      (ctrl as Button).Clicked += Button_Clicked;

                    }
                    break;
                  case CollectionType.Image:
                    var img = new Image();
                    // StyleId takes the element's "name" value; setting the source is left to
                    // StuffUpImage, together with the optional ImageCacher.
                    img.StyleId = dataElement.GetValue("name");
                    CollectionTools.StuffUpImage(img, val, ImageCacher);

                    ctrl = img;
                   
               
                    break;
                  case CollectionType.Boolean:
                    // Only the exact string "True" shows "+"; null, "true" or anything else shows
                    // "-".
                    ctrl = new Label
                    {
                      Text = val == "True" ? "+" : "-"
                    };
                   
                    break;

                  case CollectionType.Select:
                    // Shows the Value of the entry whose Key equals the cell value; null Entries
                    // leave the text null.
                    ctrl = new Label
                    {
                      Text = item.Entries?.Find(e => e.Key == val).Value
                    };
                    break;
                  default:
                    ctrl = new Label
                    {
                      Text = val,
                      LineBreakMode = LineBreakMode.WordWrap,
                    };
                    break;
                }

                ctrl.VerticalOptions = LayoutOptions.Center;
                g.Children.Add(ctrl, col, 0);
              
                col++;
              }
            }
          }
          Content = g;
        }
      }
    }

    public void Button_Clicked(object sender, EventArgs e)
    {
      // CommandParameter is read at click time from either button type, and ColumnsSource is read
      // now too, so the command gets the element bound when the click happens. Other senders are
      // ignored.
      string comParam;
      if (sender is Button btn)
        comParam = btn.CommandParameter?.ToString();
      else
      if (sender is ImageButton imgBtn)
        comParam = imgBtn.CommandParameter?.ToString();
      else
        return;
      CollectionTools.ProcessCommand(comParam, this.ColumnsSource);
    }
  }
}
