using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using PriteTro.CollectionStuff.Controls;
using PriteTro.CollectionStuff.Data;
using PriteTro.Models;
using PriteTro.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using static PriteTro.CollectionStuff.Data.CollectionTools;
using static PriteTro.Services.Tools;

namespace PriteTro.ViewModels {
	public class CollectionViewModel : BaseViewModel {
		/// <summary>
		/// Name-to-value parameters sent with each online request. doItLongWay builds them from the
		/// item's "cparams" and its Data entries, and gatherFormAuxParams patches them before each
		/// request. Null means no parameters are sent.
		/// </summary>
		private Dictionary<string, string> paramTrain;
		Item item_;
		/// <summary>
		/// Filter pairs currently applied. While this is null, gatherFormAuxParams copies
		/// DefaultFilters into it on the next request.
		/// </summary>
		public List<KeyValuePair<string, string>> filters;
		private string ListXamlTemplate;
		private List<KeyValuePair<string, string>> CardXamlTemplates;
		/// <summary>
		/// Filled from the item's "filters=" entry, e.g. "filters=a=1;b=2" gives {a:1, b:2}. It
		/// also presets CurrentValue of the matching ListFilters.
		/// </summary>
		private Dictionary<string, string> DefaultFilters;
		public string tabID;  //tab=...id...  формируемый tab=f28fnh0wjva6q0sq
		public string SearchString;
		bool cleanUp;  //force TabChanged to cleanup
		string pendingUpdateCommandChain;  //commands to run just after the tab has been fetched. Splitted by byt 59 (;)

		public Item Item { get => item_; set => item_ = value; }
		public Collection CurrentCollection { get; set; }
		/// <summary>
		/// Offline, the search is applied locally by filtering the loaded elements. Online, the
		/// list is returned as it came back from the request.
		/// </summary>
		public List<Collection.DataElement> Data {
			get {
				var d = CurrentCollection?.Data;
				if(isOffline && d != null && !string.IsNullOrEmpty(SearchString)) {
					d = d.FindAll(e => e.HasText(SearchString));
				}
				return d;
			}
		}
		bool isOffline { get => Item?.Flags.HasFlag(ItemFlags.Offline) == true; }
		public bool NoDataSign { get; set; }
		public ImageCacher ImageCacher { get; set; }
		//------------

		public CollectionViewModel(Item item = null) {
			// Reloads the collection for the chosen tab. StartSearchingTheList also calls it with
			// null to rerun the current tab with the new search text. While SetItem is resetting
			// state (cleanUp), calls are ignored.
			ListTabChanged = new Command<Models.TabItem>(async (i) => {
				if(cleanUp)
					return;
				// Clear the shown list first so the old tab's rows disappear while the new ones
				// load.
				CurrentCollection = null;
				NoDataSign = false;
				OnPropertyChanged("Data");
				OnPropertyChanged("NoDataSign");
				if(i != null) {
					tabID = i.Id;
					// Switching tabs drops any search text, so the new tab is requested
					// unfiltered.
					if(Search && !string.IsNullOrEmpty(SearchString)) {
						SearchString = null;
						OnPropertyChanged("SearchStringActual");
					}
				}
				if(isOffline) 
					Error( "Dunno wha to do's dat tabs yet");
				else {
					doViewModelThrobber(true);
					// After ConfigureAwait(false) the rest may continue on a thread-pool thread,
					// including the property notifications raised by parseColumnsAndData.
					string json = await CollectionTools.ExecuteCollection(Item.ID, gatherFormAuxParams()).ConfigureAwait(false);
					if(json != null) {
						parseColumnsAndData(json, false);
					}
					doViewModelThrobber(false);
				}
			});
			// SetItem is async void, so the constructor returns before any online load finishes.
			SetItem(item);
		}
		public double AppHeight => Application.Current.MainPage.Height;

		public int TabPos { get; set; }  //visible tab pos. -1 - none
		public string SearchStringActual => SearchString;
		//-----
		public List<Models.TabItem> CollectionTabs { get; private set; }
		public List<Collection.CollectionColumn> ListFilters { get; private set; }
		public System.Windows.Input.ICommand ListTabChanged { get; set; }
		public bool Search { get; set; }

		//------
		public async void SetItem(Item item, string aftercommand = null) {
			cleanUp = true;  // new collection, new presets.
			// An "INITIALCOMMANDS=" entry in item.Data overrides this.
			pendingUpdateCommandChain = aftercommand;
			item_ = item;
			paramTrain = null;
			CurrentCollection = null;
			NoDataSign = false;
			ListFilters = null;
			Search = false;
			tabID = null;
			TabPos = 0;
			SearchString = null;
			filters = null;
			// Notifications are raised before loading so that bound views clear at once.
			OnPropertyChanged("CollectionTabs");  //can be null
			OnPropertyChanged("ListFilters");
			OnPropertyChanged("Data");
			OnPropertyChanged("SearchStringActual");
			OnPropertyChanged("NoDataSign");
			OnPropertyChanged("TabPos");
			ImageCacher = new ImageCacher() ;
			if(item != null) {
				if(item.Data != null) {
					// item.Data holds "key=value" strings and the prefix is cut off by its length,
					// e.g. "tab=abc" gives tabID "abc".
					var icommand = item.Data.FirstOrDefault((s) => s.StartsWith("INITIALCOMMANDS="));
					if(!string.IsNullOrEmpty(icommand)) {
						pendingUpdateCommandChain = icommand.Substring(16);
					}
					var tab = item.Data.FirstOrDefault((s) => s.StartsWith("tab="));
					if(!string.IsNullOrEmpty(tab))
						tabID = tab.Substring(4);
					var filters = item.Data.FirstOrDefault((s) => s.StartsWith("filters="));
					if(!string.IsNullOrEmpty(filters)) {
						var filterList = filters.Substring(8);
						DefaultFilters = null;  // the filters of this command replace the ones given before
						if(!string.IsNullOrEmpty(filterList)) {
							// Each "name=value" part becomes a default filter, and parts without
							// '=' are skipped. Only the text up to a second '=' is kept as the
							// value. A repeated name makes Dictionary.Add throw.
							filterList.Split(';').ForEach((aFilter) => {
								if(!string.IsNullOrEmpty(aFilter.Trim()) && aFilter.Contains('=')) {  //if - because filters=name= may just disable filtering
									var s = aFilter.Split('=');
									if(DefaultFilters == null)
										DefaultFilters = new Dictionary<string, string>();
									DefaultFilters.Add(s[0], s[1]);
								}
							});
						}
					}
				}
				// Offline items carry the whole collection JSON in item.Text. Online items carry
				// the parameter description, and the data is fetched.
				if(isOffline) {
					parseColumnsAndData(item.Text, true);
				} else {
					await doItLongWay(item).ConfigureAwait(false);
				}
			}
			cleanUp = false;
		}
		/// <summary>
		/// Notifications wait until the page has appeared. If it has not, the method subscribes
		/// itself to PageAppearedDlgEvent and unsubscribes once it runs.
		/// </summary>
		void updateVisualData() {
			if(PageAppeared) {
				PageAppearedDlgEvent -= updateVisualData;
				OnPropertyChanged("Data");
				OnPropertyChanged("NoDataSign");
			} else
				PageAppearedDlgEvent += updateVisualData;
		}
		void parseColumnsAndData(string json, bool offlineMode) {
			// An empty error means success. jsd is only used in offline mode, to read templates.
			string error=CollectionTools.ParseCollectionJSON(Item.ID, json, offlineMode,out var collect, out var jsd);
			if(string.IsNullOrEmpty(error)) {
				if(offlineMode && jsd != null) {
					// Not awaited. Offline, settleParameters skips its only awaiting branch, so it
					// completes before returning.
					settleParameters(jsd);
				}
				collect.Title = Item.Description;  //steal title!
				collect.CardXamlTemplates = CardXamlTemplates;
				collect.ListXamlTemplate = ListXamlTemplate;
				CurrentCollection = collect;
				// True for an empty list. A null Data gives null <= 0, which is false, so the sign
				// stays off.
				NoDataSign = collect.Data?.Count() <= 0;
				updateVisualData();
				if(pendingUpdateCommandChain != null) {
					// The commands run against the first data element, or against null when there
					// is none.
					var de = collect.Data?.FirstOrDefault();
					string restOfCommands = pendingUpdateCommandChain;
					// Cleared before the task starts so that a later parse does not run the same
					// chain again.
					pendingUpdateCommandChain = null;
					Task.Run(async () => { //wait foR PageApeared will be set true... 1000 ms deley
						// Polls every 100 ms, up to ten times. If the page has not appeared after
						// about one second, the commands are dropped.
						for(var i = 0; i < 10; i++) {//allow for 1000 ms
							if(PageAppeared) {
								ProcessCommand(restOfCommands, de);
								break;
							}
							await Task.Delay(100).ConfigureAwait(false);
						}
					}).ConfigureAwait(false);
				}
			} else
				Error(error);
		}
		/// <summary>
		/// No tab name provided  gather formal parameters from Item data and find the tattab name amongst them
		/// </summary>
		async Task doItLongWay(Item item) {
			JsonDocument jsd;
			try {
				// item.Text must be JSON with a "cparams" property. GetProperty throws if it is
				// missing, which lands in the catch and aborts the load.
				jsd = JsonDocument.Parse(item.Text);
				var cparams = jsd.RootElement.GetProperty("cparams").GetString();
				if(cparams != null) {
					paramTrain = new Dictionary<string, string>();
					var paramList = cparams.Split(';');
					// The item's own Data entries are appended after cparams, so they win on equal
					// keys, e.g. cparams "tab=a" with Data "tab=b" sends tab=b.
					if(item.Data != null) {
						var itemData = item.Data.ToArray();
						var merged = new string[paramList.Length + itemData.Length];
						paramList.CopyTo(merged, 0);
						itemData.CopyTo(merged, paramList.Length);
						paramList = merged;
					}

					// Entries without '=', with '=' at position 0, or starting with
					// INITIALCOMMANDS map to an empty pair, and the Where drops them.
					paramList.Select((v) => {
						var i = v.IndexOf("=");
						if(i > 0 && !v.StartsWith("INITIALCOMMANDS")) {
							return new string[] { v.Substring(0, i), v.Substring(i + 1) };
						} else
							return new string[2];
					}).Where((v) => v[0] != null).ForEach((a) => {
						paramTrain[a[0]] = a[1];
					});
					if(paramTrain.Count == 0)
						paramTrain = null;
				} else {
					paramTrain = null;
				}
			} catch(Exception e) {
				Error("collection parameters parsing error: " + e.Message);
				return;
			}
			// Must come before the request, because settleParameters may pick tabID, which
			// gatherFormAuxParams then sends.
			await settleParameters(jsd);
			doViewModelThrobber(true);
			string json = await CollectionTools.ExecuteCollection(item.ID, gatherFormAuxParams()).ConfigureAwait(false);
			if(json != null) {
				parseColumnsAndData(json, false);
			}else
				pendingUpdateCommandChain = null;  //no data no commands
			doViewModelThrobber(false);
		}
		/// <summary>
		/// Writes the current tab, search text and filters into paramTrain, removing each key whose
		/// value is null. It then joins everything as "key=value;key=value", or returns null when
		/// there are no parameters.
		/// </summary>
		string gatherFormAuxParams() {
			if(paramTrain != null) {
				if(tabID != null)
					paramTrain["tab"] = tabID;
				else if(paramTrain.ContainsKey("tab"))
					paramTrain.Remove("tab");
				if(SearchString != null)
					paramTrain["search_string"] = SearchString;
				else if(paramTrain.ContainsKey("search_string"))
					paramTrain.Remove("search_string");
				if(filters == null && DefaultFilters != null)   //default filters if no changes
					filters = DefaultFilters.ToList();
				if(filters != null)  
					paramTrain["filters"] = string.Join(";", filters.Select(k => HttpUtility.UrlEncode(k.Key) + "=" + HttpUtility.UrlEncode(k.Value).Replace("+", "%20")));
				else
					paramTrain.Remove("filters");
				return string.Join(";", paramTrain.Select(kvp => kvp.Key + "=" + kvp.Value));
			}
			return null;
		}
		/// <summary>
		/// Reads display settings from the collection description: the URL-decoded list and card
		/// XAML templates, the tabs, the filters and the search flag. Tabs and filters are only
		/// updated online.
		/// </summary>
		async Task settleParameters(JsonDocument jsonDoc) {
			var v = jsonDoc.RootElement;
			bool offline = isOffline;
			if(v.TryGetProperty("xamllisttemplate", out var template) && template.ValueKind == JsonValueKind.String) {
				ListXamlTemplate = HttpUtility.UrlDecode(template.GetString());
			} else
				ListXamlTemplate = null;
			CardXamlTemplates = null;
			v = jsonDoc.RootElement;
			if(v.TryGetProperty("xamlcardtemplates", out template) && template.ValueKind == JsonValueKind.Array) {
				foreach(var aTemplates in template.EnumerateArray()) {
					string cardName = null;
					string xaml = null;
					if(aTemplates.ValueKind == JsonValueKind.Array) {
						// Each card entry is an array [name, xaml]. Elements past the second are
						// ignored, and a non-string element stops reading that entry.
						short i = 0;
						foreach(var nt in aTemplates.EnumerateArray()) {
							if(nt.ValueKind != JsonValueKind.String)
								break;
							switch(i) {
								case 0:
									cardName = nt.GetString();
									if(string.IsNullOrEmpty(cardName))
										cardName = null;
									break;
								case 1:
									xaml = nt.GetString();
									if(string.IsNullOrEmpty(xaml))
										xaml = null;
									else
										xaml = HttpUtility.UrlDecode(xaml);
									break;
							}
							i++;
						}
						// Entries missing a name or XAML are skipped.
						if(cardName != null && xaml != null) {
							if(CardXamlTemplates == null)
								CardXamlTemplates = new List<KeyValuePair<string, string>>();
							CardXamlTemplates.Add(new KeyValuePair<string, string>(cardName, xaml));
						}

					}
				}
			}
			if(!offline) {
				if(jsonDoc.RootElement.TryGetProperty("tabsjson", out var e)) {     //collection is tabbed so get the titles
					List<Models.TabItem> tabs = null;
					if(e.ValueKind == JsonValueKind.Array) {
						foreach(var a in e.EnumerateArray()) {
							if(a.TryGetProperty("id", out var s) && s.ValueKind == JsonValueKind.String) {
								string name = s.GetString();
								if(!string.IsNullOrEmpty(name)) {
									var at = new Models.TabItem(name, null);
									if(a.TryGetProperty("name", out s))
										at.Title = s.GetString();
									if(tabs == null)
										tabs = new List<Models.TabItem>();
									tabs.Add(at);
								}
							}
						}
					}

					// A preset tab gets its visible position only if the server lists it;
					// otherwise tabID and TabPos stay as they were. With no preset, the first
					// listed tab is chosen.
					if(tabID != null) {
						int i = tabs?.FindIndex((s) => s.Id == tabID) ?? -1;
						if(i != -1) {
							tabID = tabs[i].Id;
							TabPos = i;
						}
					} else
						tabID = tabs?.FirstOrDefault()?.Id;
					CollectionTabs = tabs;
					OnPropertyChanged("CollectionTabs");
				} else
				if(CollectionTabs != null) {
					CollectionTabs = null;
					OnPropertyChanged("CollectionTabs");
				}
			}

			if(!offline) {
				if(jsonDoc.RootElement.TryGetProperty("filtersjson", out var fje)) {
					List<Collection.CollectionColumn> fltrs = null;
					// CheckFilter may replace the filter list with one fetched from another
					// collection.
					var fj = await CheckFilter(fje).ConfigureAwait(false);
					if(fj.ValueKind == JsonValueKind.Array) {
						foreach(var filter in fj.EnumerateArray()) {
							if(filter.TryGetProperty("id", out var s) && s.ValueKind == JsonValueKind.String) {
								string id = s.GetString();
								if(!string.IsNullOrEmpty(id)) {
									var n = new Collection.CollectionColumn() { Id = id };
									CollectionTools.ShapeColumnDestiny(n, filter);
									// A default filter with this id presets the current value. A
									// result equal to default(KeyValuePair) means no match.
									if(DefaultFilters != null) {
										var defVal = DefaultFilters.ToList().FirstOrDefault(k => k.Key == id);
										if(!defVal.Equals(default(KeyValuePair<string, string>))) {
											n.CurrentValue = defVal.Value;
										}
									}
									if(fltrs == null)
										fltrs = new List<Collection.CollectionColumn>();
									fltrs.Add(n);
								}
							}
						}
					}
					ListFilters = fltrs;
				} else
					ListFilters = null;
			}

			v = jsonDoc.RootElement;
			// Search is offered only when "search" is literally true, and any earlier search text
			// is cleared.
			Search =	v.TryGetProperty("search", out var se) && se.ValueKind == JsonValueKind.True;
			SearchString = null;
			OnPropertyChanged("TabPos");
			OnPropertyChanged("Search");
			OnPropertyChanged("ListFilters");
		}
		public async Task<JsonElement> CheckFilter(JsonElement data) {
			JsonElement res = data;
			if(data.ValueKind == JsonValueKind.Array) {
				foreach(JsonElement filter in data.EnumerateArray()) {
					if(filter.TryGetProperty("id", out var s) && s.ValueKind == JsonValueKind.String) {
						var id = s.GetString();
						var tabfromfilter = filter.TryGetProperty("tab", out var t) ? t.GetString() : null;
						if(id == "@filter_action" && !string.IsNullOrEmpty(tabfromfilter)) {
							var json = await CollectionTools.ExecuteCollection(tabfromfilter, "").ConfigureAwait(false);
							if(JsonDocument.Parse(!string.IsNullOrEmpty(json) ? json : "{\"data\":[]}").RootElement.TryGetProperty("data", out var filtersArray))
								res = filtersArray;
							break;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Offline, the Data getter filters locally, so a notification is enough. Online, the
		/// current tab is requested again with the search text.
		/// </summary>
		public void StartSearchingTheList() {
			if(isOffline)
				OnPropertyChanged("Data");
			else
				ListTabChanged.Execute(null);
		}
		void Error(string sMessage) {
			Services.Tools.DisplayError(sMessage);
		}
		/// <summary>
		/// Lets bound views re-read AppHeight after the page size changes.
		/// </summary>
		public void ChangeAppHeight() {
			OnPropertyChanged("AppHeight");
		}
	}
}
