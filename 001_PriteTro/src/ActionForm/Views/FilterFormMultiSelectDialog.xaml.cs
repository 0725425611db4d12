/*
 * Shows a modal page of checkboxes for picking several key/value entries and hands the choice back
 * through an awaitable task. The constructor reads the incoming selection string, builds a header,
 * then adds one checkbox row per entry to FilterMultiSelect. Checkbox changes and row taps keep
 * selectedItems in step with the screen. OK turns the selection into "key=value" strings, while
 * Cancel or the back button complete the task with false and null. Callers show the page modally
 * and await DialogTask for the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PriteTro.Views;
using PriteTro.Services;

namespace PriteTro.ActionForm.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterFormMultiSelectDialog : ContentPage
    {
        List<KeyValuePair<string, string>> entries;
        /// <summary>
        /// Completed by whichever of OK, Cancel or back comes first; TrySetResult turns any later
        /// attempt into a no-op, so the awaiting caller sees exactly one result.
        /// </summary>
        private TaskCompletionSource<Tuple<bool,List<string>>> tcs = new TaskCompletionSource<Tuple<bool,List<string>>>();

        private string Val;
        private string Title;
        public Task<Tuple<bool,List<string>>> DialogTask => tcs.Task;
        public Dictionary<string, CheckBox> CheckboxElems = new Dictionary<string, CheckBox>();
        List<KeyValuePair<string, string>> selectedItems = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> SelectedFields
        {
            set
            {
                selectedItems = value;
                OnPropertyChanged("SelectedFields");
            }
            get => selectedItems;
        }

        public FilterFormMultiSelectDialog(List<KeyValuePair<string, string>> entries, string val, string title)
        {
            this.entries = entries;
            // Must run after entries is assigned, because it looks keys up in that list, and
            // before getList, so the matching boxes start out checked.
            SetSelectedItems(val);
            // Set before BuildHeader, which copies it into the header label.
            Title = PriteTro.Resources.Language.Select + " " + title;
            InitializeComponent();
            BindingContext = this;
            MainPage.TuckCss(this.Resources, Pages.DialogFilter, false, this);
            PlatformSpecific.SetSafeArea(this);
            BuildHeader();
            getList();
        }

        void BuildHeader()
        {
            StackLayout button_group = new StackLayout();
            button_group.Padding = new Thickness(0, 0, 0, 0);
            button_group.Margin = new Thickness(0, 0, 0, 0);
            button_group.BackgroundColor = Color.FromHex("#F3F3F3");
            button_group.VerticalOptions = LayoutOptions.FillAndExpand;
            button_group.HorizontalOptions = LayoutOptions.Start;
            button_group.Children.Add(new Label()
            {
                Text = Title,
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
            });
          
            Frame frame = new Frame()
            {
                BackgroundColor = Color.FromHex("#F3F3F3"),
                HasShadow = false,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(5, 5, 5, 5),
                CornerRadius = 0,
                Content = button_group
            };
            MainStack.Children.Add(frame);
        }
        /// <summary>
        /// Only the text before '=' in each '~'-separated piece is used, matched against entry
        /// keys. For example, "a=x~b=y" with entries a and c selects only entry a. A null or empty
        /// val leaves the selection empty.
        /// </summary>
        void SetSelectedItems(string val)
        {
            if (!string.IsNullOrEmpty(val))
            {
                List<string> valuesSelections = val.Split('~').ToList();
                foreach (string selection in valuesSelections)
                {
                    string key = selection.Split('=')[0];
                    entries.ForEach((item) =>
                    {
                        if (item.Key == key)
                        {
                            selectedItems.Add(item);
                        }
                    });
                }
            }
        }
        private void OkButton_Clicked(object sender, EventArgs e)
        {
            // With nothing ticked the result still reports true, but carries a list holding one
            // empty string rather than an empty list.
            if (selectedItems.Count != 0)
            {
                List<string> _value = new List<string>();
                selectedItems.ForEach((item) =>
                {
                    // Each item becomes "Key=Value", the same shape SetSelectedItems parses on the
                    // way in.
                    _value.Add(item.Key + "=" + item.Value);
                }
                );

                Navigation.PopModalAsync();
                tcs.TrySetResult(new Tuple<bool, List<string>>(true, _value));
            }
            else
            {
                Navigation.PopModalAsync();
                tcs.TrySetResult(new Tuple<bool, List<string>>(true, new List<string>() { "" }));
            }
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
            // False with a null list tells the caller the dialog was dismissed without a choice.
            tcs.TrySetResult(new Tuple<bool, List<string>>(false, null));
        }
        protected override bool OnBackButtonPressed()
        {
            // The task is completed here because a hardware back press closes the page without
            // going through either button.
            tcs.TrySetResult(new Tuple<bool, List<string>>(false, null));
            return base.OnBackButtonPressed();
        }

        async void getList()
        {
            // The IsBusy guard stops a second build from running while one is in progress, and the
            // page stays disabled until the rows exist.
            if (IsBusy)
                return;
            IsBusy = true;
            IsEnabled = false;
            
            try
            {
                entries.ForEach((item) =>
                {
                    var cell = new ViewCell();
                    var stackLayout = new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal
                    };

                    var cb = new CheckBox();
                    cb.Color = Color.FromHex("#D32F2F");
                    // Pre-checking happens before the CheckedChanged handler is attached below, so
                    // items already in the selection are not added a second time.
                    selectedItems.ForEach((sel) =>
                    {
                        if (sel.Key == item.Key)
                        {
                            cb.IsChecked = true;
                        }
                    });

                    stackLayout.Children.Add(cb);
                    stackLayout.Children.Add(new Label { Text = item.Value, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black });
                    cell.View = stackLayout;
                    FilterMultiSelect.Add(cell);
                    KeyValuePair<KeyValuePair<string, string>, CheckBox> pick = new KeyValuePair<KeyValuePair<string, string>, CheckBox>(item, cb);
                    // Keeps selectedItems in sync with the box. Remove matches by KeyValuePair
                    // equality, which compares both key and value, and deletes the first match.
                    cb.CheckedChanged += (object sender, CheckedChangedEventArgs e) =>
                    {
                        if (((CheckBox)sender).IsChecked)
                        {
                            selectedItems.Add(item);
                        }
                        else
                        {
                            selectedItems.Remove(item);
                        }
                    };
                    // Tapping anywhere on the row, not just the box, toggles it through
                    // CommandTapItem.
                    stackLayout.GestureRecognizers.Add(getTapItem(pick));
                });
            }
            catch (Exception e)
            {
                Tools.DisplayError("Error multi filter: " + e.Message);
            }
            // Re-enabling is posted to the main thread because IsBusy and IsEnabled drive the UI.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                IsEnabled = true;
            });
        }
        public TapGestureRecognizer getTapItem(KeyValuePair<KeyValuePair<string, string>, CheckBox> i)
        {
            TapGestureRecognizer recog = new TapGestureRecognizer()
            {
                Command = new Command(CommandTapItem),
                CommandParameter = i
            };
            return recog;
        }
        /// <summary>
        /// Expects the pair built by getTapItem. Flipping IsChecked raises CheckedChanged, so the
        /// selection is updated by the same handler a direct tap uses.
        /// </summary>
        public async void CommandTapItem(object i)
        {
            KeyValuePair<KeyValuePair<string, string>, CheckBox> dataCommand = (KeyValuePair<KeyValuePair<string, string>, CheckBox>)i;
            Device.BeginInvokeOnMainThread(() =>
            {
                dataCommand.Value.IsChecked = !dataCommand.Value.IsChecked;
            });
        }
    }
}
