/*
 * Renders a collection's data elements as a vertical stack of views built from a one-level XAML
 * template, appending them in batches. A view model supplies the item, the current collection and
 * its data list; SetItem clears the page and rebuilds it, and a "Data" change on the view model
 * triggers Populate on the main thread. Populate parses the template and calls LoadMore, which
 * appends views for the next batch and advances indexElem. Taps on frames and images go through
 * DoAction to CollectionTools.ProcessCommand. Search and filter handlers write into the view model
 * and execute its ListTabChanged command.
 */
using System;
using EmbedIO;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using PriteTro.Models;
using PriteTro.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views
{
	public partial class FlexCollectionPage
	{
		/// <summary>
		/// Index of the next data element LoadMore will render; Annihilate resets it to 0.
		/// </summary>
		private int indexElem = 0;
		/// <summary>
		/// Default batch size, used when LoadMore is given zero or a negative count.
		/// </summary>
		private int countElems = 3;
		/// <summary>
		/// Template parsed by Populate and reused by every later LoadMore call.
		/// </summary>
		private System.Collections.Generic.List<FlexElement> flexElemsStructure;

		private PriteTro.ViewModels.CollectionViewModel viewModel;

		/// <summary>
		/// Receives the FlexElements that FlexToXaml creates; DoAction searches it for the tapped
		/// image, and Annihilate replaces it with an empty list.
		/// </summary>
		private System.Collections.Generic.List<FlexElement> fEBindingList;
		private StackLayout mainContainer;
		private FlexScrollView mainScroll;
		/// <summary>
		/// Guards Populate so the template is parsed and the first batch drawn only once until
		/// Annihilate clears it.
		/// </summary>
		private bool isPopulated;
		private bool isFirstLoad;

		public double AppWidth => Application.Current.MainPage.Width;

		/// <summary>
		/// Looks the item up by id and attaches the given data only if the item has none yet, then
		/// hands off to the Item overload; a null result makes that overload return without doing
		/// anything.
		/// </summary>
		public async void SetItem(string itemid, System.Collections.Generic.List<string> data=null, string sRestOfCommands=null)
		{
			Item item = await PriteTro.Data.Storage.GetItemByID(itemid);
			if(data!=null && item!=null && item.Data==null)
            {
				item.Data = data;
            }
			SetItem(item, sRestOfCommands);
		}

		public void SetItem(Item item, string sRestOfCommands = null)
		{
			if (item == null)
				return;
			// Items not flagged for this page are handed to the main page's navigation instead of
			// being shown here.
			if (!item.ForFlexCollectionPage)
			{
				PriteTro.App.MainPageInstance.NavigateToItem(item);
				return;
			}
			viewModel.SetItem(item, sRestOfCommands);

			
			// The view model gets the new item first, then Annihilate clears the views and resets
			// isPopulated, so the Populate that follows is not skipped by its guard.
			Annihilate();
			AddDebugButtons();
			Populate();
		}


		public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ImageSource>> FlexImageCacher;
		
		private System.Collections.Generic.Dictionary<string, string> paramTrain = null;

		public string SearchString;
		public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> filters;
		public string tabID;

		public PriteTro.CollectionStuff.Controls.ImageCacher ImageCacher => viewModel.ImageCacher;

		public FlexCollectionPage(PriteTro.ViewModels.CollectionViewModel viewModel)
		{
			MainPage.ContentPageInstructions(this);
			Title = viewModel.Item?.Description;

			InitializeComponent();

			MainPage.TuckCss(Resources, Pages.Collection, false, this);

			PlatformSpecific.SetSafeArea(this);

			this.ToolbarItems.Add(PlatformSpecific.DummyToolbarItem());

			this.BindingContext = this.viewModel = viewModel;
			// Populate runs whenever the view model reports "Data", but its isPopulated guard
			// makes it a no-op until the page is cleared.
			viewModel.PropertyChanged += (s, e) => { if (e.PropertyName == "Data") Device.BeginInvokeOnMainThread(Populate); };
			RenderCustomNavigationBar();

			fEBindingList = new System.Collections.Generic.List<FlexElement>();

			mainContainer = new StackLayout();
			mainContainer.BackgroundColor = Color.Transparent;

			isPopulated = false;
			isFirstLoad = false;

			mainScroll = new FlexScrollView(this);
			mainScroll.Content = mainContainer;
			mainScroll.BackgroundColor = Color.Transparent;
			
			this.Content = mainScroll;


			AddDebugButtons();
		}

		public FlexCollectionPage(Item item) : this(new PriteTro.ViewModels.CollectionViewModel(item))
		{
		}
		
		public void DoAction(object sender, EventArgs e)
		{
			Frame frame = sender as Frame;
			if (frame != null)
			{
				// Assumes the first gesture recognizer is a TapGestureRecognizer carrying a
				// FlexCommanParameter; the casts throw otherwise.
				FlexCommanParameter parameter = (FlexCommanParameter)((TapGestureRecognizer)frame.GestureRecognizers[0]).CommandParameter;
				string command = parameter.command;
				PriteTro.CollectionStuff.Data.Collection.DataElement element = parameter.data;

				if (command.Contains("TUGGLEIMAGE"))
				{
					// Strips the marker, so "OPEN;TUGGLEIMAGE" becomes "OPEN"; for frames no image
					// source is toggled.
					command = command.Replace(";TUGGLEIMAGE", "").Replace("TUGGLEIMAGE", "");
				}

				PriteTro.CollectionStuff.Data.CollectionTools.ProcessCommand(command, element);
				return;
			}
			Image image = sender as Image;
			if (image != null)
			{
				FlexCommanParameter parameter = (FlexCommanParameter)((TapGestureRecognizer)image.GestureRecognizers[0]).CommandParameter;
				string command = parameter.command;
				PriteTro.CollectionStuff.Data.Collection.DataElement element = parameter.data;

				if (command.Contains("TUGGLEIMAGE"))
				{
					command = command.Replace(";TUGGLEIMAGE", "").Replace("TUGGLEIMAGE", "");


					// The tapped image is matched to its FlexElement by comparing the view's Id as
					// a string.
					foreach (FlexElement q in fEBindingList)
					{
						if (q.Type == "Image")
						{
							if (q.XamlElementID == image.Id.ToString())
							{
								q.TuggleImageSource();
							}
						}
					}
				}
				PriteTro.CollectionStuff.Data.CollectionTools.ProcessCommand(command, element);
			}
		}

		private void Populate(object sender, EventArgs e)
		{
			Populate();
		}
		private void Populate()
		{
			// Called from SetItem, OnSizeAllocated, OnAppearing and the Data change handler; it
			// does nothing before a collection exists.
			if (!isPopulated && viewModel.CurrentCollection != null)
			{
				try
				{
					flexElemsStructure = ParseAndDrawXaml.ParseOneLvlXaml(viewModel.CurrentCollection.ListXamlTemplate);

					LoadMore(0);
				}
				catch (Exception ex)
				{
					// A template error is shown as a red label; isPopulated is still set
					// afterwards, so the parse is not retried.
					mainContainer.Children.Add(new Label()
					{
						Text = $"Ошибка при чтении XML-шаблона FCP-страницей: \n{ex.Message}",
						TextColor = Color.Red
					});
				}
				isPopulated = true;
			}
		}

		private void Annihilate()
		{
			mainContainer.Children.Clear();

			isPopulated = false;
			isFirstLoad = false;
			fEBindingList = new System.Collections.Generic.List<FlexElement>();
			indexElem = 0;
		}

		public void RenderCustomNavigationBar()
		{
			Label titleLabel = new Label()
			{
				Text = Title,
				FontAttributes = FontAttributes.Bold,
				FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) + 3d,
				TextColor = Color.Black
			};

			NavigationPage.SetTitleView(this, titleLabel);
		}
		

		public void LoadMore(object sender, EventArgs e)
		{
			LoadMore(0);
		}
		public void LoadMore(int _countElems=0)
		{
			// With indexElem 0 and the default of 3, elements 0 to 2 are drawn and indexElem
			// becomes 3.
			if (_countElems <= 0) _countElems = countElems;
			for(int q = indexElem; q< (indexElem + _countElems); q++)
			{
				// Stops early at the end of the data, yet indexElem below still advances by the
				// full batch: with 2 elements, indexElem becomes 3.
				if (q >= viewModel.Data.Count) break;
				PriteTro.CollectionStuff.Data.Collection.DataElement element = viewModel.Data[q];
				System.Collections.Generic.List<View> stack = ParseAndDrawXaml.FlexToXaml(flexElemsStructure, this, element, fEBindingList);
				// Only Image, Frame, Label and Grid views are added; any other view type returned
				// by FlexToXaml is dropped.
				foreach (View stackel in stack)
				{
					Image imag = stackel as Image;
					if (imag != null)
					{
						mainContainer.Children.Add(imag);
					}
					Frame fram = stackel as Frame;
					if (fram != null)
					{
						mainContainer.Children.Add(fram);
					}
					Label labe = stackel as Label;
					if (labe != null)
					{
						mainContainer.Children.Add(labe);
					}
					Grid grid = stackel as Grid;
					if (grid != null)
					{
						mainContainer.Children.Add(grid);
					}
				}
			}
			indexElem += _countElems;
		}

		/// <summary>
		/// Returns the value of the last entry whose key matches, or null when none does.
		/// </summary>
		private string GetValueFromParamName(string paramName, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, PriteTro.CollectionStuff.Data.Collection.BrandedValue>> dataElem)
		{
			string toReplace = null;
			foreach (var datapart in dataElem)
			{
				if (datapart.Key == paramName)
				{
					toReplace = (string)datapart.Value;
				}
			}
			return toReplace;
		}
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			// Raises a change for AppWidth so bindings reading it re-evaluate after a resize.
			OnPropertyChanged("AppWidth");
			Populate();
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Reports visibility to the view model before Populate, mirrored with false in
			// OnDisappearing.
			viewModel.TriggerPageAppeared(true);
			Populate();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			viewModel.TriggerPageAppeared(false);
		}
		
		private void AddDebugButtons()
		{
		}

		private void ListFilters_Changed(object sender, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> values)
        {
			// Stores the new filter values before re-running the list command, so the command sees
			// them.
			viewModel.filters = values;
			viewModel.ListTabChanged.Execute(null);
		}

		private void SearchBar_SearchButtonPressed(object sender, EventArgs e)
		{
			viewModel.ListTabChanged.Execute(null);
		}
		private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			string text = e.NewTextValue;

			viewModel.SearchString = text;

			// Clearing the text drops focus and refreshes at once; other text is only stored until
			// the search button is pressed.
			if (string.IsNullOrEmpty(text))
			{
				(sender as SearchBar).Unfocus();
				
				viewModel.ListTabChanged.Execute(null);
			}
		}
	}
}
