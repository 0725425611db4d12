/*
 * A page behavior that, when attached, adds one of several toolbar item lists to the page, chosen
 * either by runtime platform or by device idiom. The lists are filled through the properties,
 * usually from markup. They are read only once, in OnAttachedTo, after which all of them are
 * dropped. Later changes to Enable or to the lists have no effect on that page.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace PriteTro
{
    public class OnIdiomToobarItems : Behavior<Page>
    {
        IList<ToolbarItem> desktop;
        public IList<ToolbarItem> Desktop
        {
            // The list is created on first read, so markup can add items without assigning a list
            // first.
            get => desktop ?? (desktop = new List<ToolbarItem>());
            set { desktop = value; }
        }
        IList<ToolbarItem> phones;
        public IList<ToolbarItem> Phones
        {
            get => phones ?? (phones = new List<ToolbarItem>());
            set { phones = value; }
        }

        IList<ToolbarItem> win;
        public IList<ToolbarItem> Windows
        {
            get => win ?? (win = new List<ToolbarItem>());
            set { win = value; }
        }

        IList<ToolbarItem> droid;
        public IList<ToolbarItem> Droid
        {
            get => droid ?? (droid = new List<ToolbarItem>());
            set { droid = value; }
        }

        IList<ToolbarItem> ios;
        public IList<ToolbarItem> iOS
        {
            get => ios ?? (ios = new List<ToolbarItem>());
            set { ios = value; }
        }

        public bool StickToPlatform { get; set; }

        /// <summary>
        /// Checked only when the behavior is attached, and true by default.
        /// </summary>
        public bool Enable
        {
            get { return (bool)GetValue(EnableProperty); }
            set { SetValue(EnableProperty, value); }
        }
        public static readonly BindableProperty EnableProperty =
            BindableProperty.Create(nameof(Enable), typeof(bool), typeof(OnIdiomToobarItems), true);


        protected override void OnAttachedTo(Page bindable)
        {
            if (Enable)
            {
                IList<ToolbarItem> items;
                // UWP uses Windows, iOS uses iOS and Android uses Droid. Any other platform adds
                // nothing.
                if (StickToPlatform)
                {
                    switch (Device.RuntimePlatform)
                    {
                        case Device.UWP:
                            // The backing fields are read here rather than the properties, so a
                            // list that was never read or set stays null and adds nothing.
                            items = win;
                            break;
                        case Device.iOS:
                            items = ios;
                            break;
                        case Device.Android:
                            items = droid;
                            break;
                        default:
                            items = null;
                            break;
                    }
                }
                else
                {
                    // Only the Desktop idiom uses Desktop. Phones, tablets and every other idiom
                    // use Phones.
                    if (Device.Idiom == TargetIdiom.Desktop) items = desktop;
                    else items = phones;
                }

                if (items != null)
                    foreach (ToolbarItem item in items)
                        bindable.ToolbarItems.Add(item);
            }
                

            //Clear style objects when they are unnessesary (=> not enabled, no chance of switching atomaticaly)
            //the page is being still hadling the behavior, no Detach is going to be called on page
            desktop = phones = win = ios = droid = null;
            // Once the fields are cleared, the getters hand out new empty lists, so attaching this
            // behavior again adds no items.
            base.OnAttachedTo(bindable);
        }
    }
}
