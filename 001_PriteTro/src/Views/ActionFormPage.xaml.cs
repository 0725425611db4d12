/*
 * Renders a form described by a JSON element inside the page's ActionForm layout, and collects the
 * user's input into formData, which holds one payload per field name. DrawForm handles the view
 * model's DrawingFormEvent. It either loads a XAML template picked by "form_id" and bound to
 * formData, or builds a native control for each field type. Each control's change handler writes
 * back through SetFormData, and an unsubscribe action for it is stored in maids. SubmitHndl runs
 * the "nonempty" checks and then passes the values to the view model. In dialog mode, created
 * through the bool constructor, fixed Yes/No buttons instead complete tcs with the values or with
 * null. mopUp and Cleanse detach the stored handlers, and every closing path calls Cleanse first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

using PriteTro.Models;
using PriteTro.Resources;
using PriteTro.ViewModels;
using PriteTro.ActionForm.Views;

namespace PriteTro.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ActionFormPage : ContentPage, IMuddy
	{
		/// <summary>
		/// Null when the page is built with the bool constructor, so every use outside DrawForm is
		/// guarded with ?. or a null check.
		/// </summary>
		ActionFormViewModel viewModel;
		/// <summary>
		/// Chooses between PopModalAsync and PopAsync when a Yes/No button closes the page.
		/// </summary>
		bool dialogType;
		/// <summary>
		/// Created only by the dialog-mode constructor. Its presence makes DrawForm add fixed
		/// Yes/No buttons instead of the JSON "buttons", and it is completed with the field values
		/// or with null.
		/// </summary>
		TaskCompletionSource<IEnumerable<ActionFormViewModel.FieldsPayload>> tcs;
		/// <summary>
		/// Null for pages built around a view model, because tcs is never created there.
		/// </summary>
		public Task<IEnumerable<ActionFormViewModel.FieldsPayload>> ResultTask => tcs?.Task;

		public ActionFormPage (Item item):
			this (new ActionFormViewModel (item))
		{
		}

		/// <summary>
		/// Field payloads keyed by field name. The first occurrence of a name wins, since later
		/// duplicates are skipped by ContainsKey checks before each Add.
		/// </summary>
		Dictionary <string, ActionFormViewModel.FieldsPayload> formData = new Dictionary<string, ActionFormViewModel.FieldsPayload>();
		/// <summary>
		/// Each entry removes one event handler attached by DrawForm, so redraws and closing can
		/// detach everything that was wired.
		/// </summary>
		List<Action> maids = new List<Action>();

		/// <summary>
		/// DrawForm is subscribed before InitializeComponent, but it posts its work to the main
		/// thread, so it touches ActionForm only after this constructor has finished.
		/// </summary>
		public ActionFormPage (ActionFormViewModel viewModel)
		{

			Title = viewModel.Item.Description;
			MainPage.ContentPageInstructions (this);
			viewModel.DrawingFormEvent += DrawForm;
			InitializeComponent ();
			MainPage.TuckCss (Resources, Pages.ActionForm, false, this);
			PlatformSpecific.SetSafeArea (this);
			ToolbarItems.Add (PlatformSpecific.DummyToolbarItem ());
			BindingContext = this.viewModel = viewModel;
		}

		/// <summary>
		/// Dialog mode has no view model. The caller awaits ResultTask, which Yes gives the field
		/// values, and No or the back button gives null.
		/// </summary>
		public ActionFormPage (bool dialogModeType) {
			viewModel = null;
			dialogType = dialogModeType;
			MainPage.ContentPageInstructions (this);
			InitializeComponent ();
			MainPage.TuckCss (Resources, Pages.ActionForm, false, this);
			PlatformSpecific.SetSafeArea (this);
			ToolbarItems.Add (PlatformSpecific.DummyToolbarItem ());
			tcs = new TaskCompletionSource<IEnumerable<ActionFormViewModel.FieldsPayload>>();
		}
		protected override void OnAppearing () {
			base.OnAppearing ();
			// Tells the view model that the page became visible; OnDisappearing sends false.
			viewModel?.TriggerPageAppeared (true);
		}

		protected override void OnDisappearing () {
			base.OnDisappearing ();
			viewModel?.TriggerPageAppeared (false);
		}

		/// <summary>
		/// Updates only fields that DrawForm already registered. A key that is not in formData is
		/// ignored instead of being added.
		/// </summary>
		void SetFormData (string key, object value) {
			if (formData.ContainsKey (key)) {
				formData [key].Value = value;
			}
		}

		/// <summary>
		/// form_fields_property names the JSON array that lists the fields, so callers can point at
		/// different property names. All the work is posted to the main thread because it builds
		/// and animates views.
		/// </summary>
		public void DrawForm (JsonElement jsonResult, string form_fields_property) {
			Device.BeginInvokeOnMainThread (async () => {
				// Hides and shrinks the form before rebuilding it. Both finishing paths animate it
				// back to full size and opacity over 250 ms.
				ActionForm.Opacity = 0.0;
				ActionForm.Scale = 0.8;

				string type;
				JsonElement jsonValue;
				// sXaml holds the form_id first and is then replaced by that template's XAML text.
				// When either step yields nothing, the built-in renderer further down is used.
				string sXaml = jsonResult.TryGetProperty ("form_id", out JsonElement form_id) && form_id.ValueKind == JsonValueKind.String ? form_id.GetString() : null;
				if (!string.IsNullOrEmpty (sXaml))
				{
					sXaml = viewModel.CardXamlTemplates?.Find(k => k.Key == sXaml).Value;
				}
				if (!string.IsNullOrEmpty (sXaml)) {
					// Template path: formData is not cleared here, so values already present are
					// kept and only names not seen yet are added.
					if (jsonResult.TryGetProperty (form_fields_property, out JsonElement jsonFields) && jsonFields.ValueKind == JsonValueKind.Array) {
						foreach (JsonElement jsonField in jsonFields.EnumerateArray()) {
							if (jsonField.ValueKind == JsonValueKind.Object && jsonField.TryGetProperty ("name", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String) {
								string name = jsonValue.GetString();
								if (!string.IsNullOrEmpty (name) && !formData.ContainsKey (name)) {
									// addFormValue stores strings, booleans and numbers. A JSON
									// null, object or array adds no entry, while a field with no
									// "value" property still gets an entry whose Value is empty.
									if (jsonField.TryGetProperty ("value", out jsonValue))
									{
										addFormValue (name, jsonValue);
									}
									else {
										formData.Add (name, new ActionFormViewModel.FieldsPayload()  { Name = name });
									}
								}
							}
						}
					}
					// Wraps the template in a ContentView that declares the forms namespaces and a
					// DynamicField resource, so template markup can refer to that resource by key.
					sXaml = $"<ContentView xmlns=\"http://xamarin.com/schemas/2014/forms\" xmlns:x=\"http://schemas.microsoft.com/winfx/2009/xaml\" xmlns:d=\"http://xamarin.com/schemas/2014/forms/design\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" mc:Ignorable=\"d\" xmlns:cc=\"clr-namespace:PriteTro.ActionStuff;assembly=PriteTro\"><ContentView.Resources><ResourceDictionary><cc:ActionFormDynamicFieldGetter x:Key=\"DynamicField\"/></ResourceDictionary></ContentView.Resources>{sXaml}</ContentView>";
					ActionForm.Children.Clear();
					try {
						// The binding context is set before loading, so bindings in the template
						// resolve against formData and the view model.
						ActionForm.BindingContext = new ActionStuff.CellDynamicBinding (formData, viewModel);
						ActionForm.LoadFromXaml (sXaml);
					}
					catch (Exception ex) {
						// A template that fails to parse or bind shows the exception message in a
						// red label instead of the form.
						ActionForm.Children.Add (new Label () { BackgroundColor = Xamarin.Forms.Color.DarkRed , TextColor = Color.LightYellow, Text = ex.Message });
					}
					await Task.WhenAll (
						ActionForm.ScaleTo (1.0, 250u, Easing.BounceOut),
						ActionForm.FadeTo (1.0, 250u)
					).ConfigureAwait (false);
					// The template path skips the message, the built-in fields and the buttons.
					return;
				}

				// Sets the page title from "title". A missing or non-string title makes it null.
				Title = jsonResult.TryGetProperty ("title", out JsonElement jsonTitle) && jsonTitle.ValueKind == JsonValueKind.String ? jsonTitle.GetString () : null;

				// Built-in path: the form starts empty each time, and old handlers are detached
				// before their views are thrown away.
				formData.Clear ();
				if (ActionForm.Children.Count > 0) {
					mopUp ();
					ActionForm.Children.Clear ();
				}

				if (jsonResult.TryGetProperty ("message", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String) {
					var msg = new Label () {
						Text = jsonValue.GetString (),
						StyleClass = new [] { "ActionFormHeader", "Text" }
					};
					ActionForm.Children.Add (msg);
				}

				if (jsonResult.TryGetProperty (form_fields_property, out JsonElement jsonFieldsDescription) && jsonFieldsDescription.ValueKind == JsonValueKind.Array) {
					foreach (JsonElement jsonFieldDescription in jsonFieldsDescription.EnumerateArray()) {
						// Entries without a non-empty string "name", and repeated names, are
						// skipped entirely and get no separator.
						if (jsonFieldDescription.ValueKind == JsonValueKind.Object && jsonFieldDescription.TryGetProperty ("name", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String) {
							string name = jsonValue.GetString();
							if (!string.IsNullOrEmpty (name) && !formData.ContainsKey (name)) {
								type = null;
								if (jsonFieldDescription.TryGetProperty ("type", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String) {
									type = jsonValue.GetString();
								}
								switch (type) {
									// Hidden fields show no control. With no "value" they also get
									// no formData entry, yet the separator below is still added.
									case "hidden":
										if (!jsonFieldDescription.TryGetProperty ("value", out jsonValue))
											break;
										addFormValue (name, jsonValue, type);
										break;
									case "string": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											string val = jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = val, Title = label, Validation = validation });
											var entry = new Entry {
												Text = val,
												StyleClass = new [] { "ActionFormEntry", "PrimaryColor", "Text" }
											};
											// Each TextChanged swaps in a fresh token and cancels
											// the previous one. The write-back is posted to the
											// captured synchronization context and runs only if
											// its delay ran to completion.
											var throttleCts = new CancellationTokenSource ();
											var elemName = name;
											EventHandler <TextChangedEventArgs> ev = (sender, arg) => {
												Interlocked.Exchange (ref throttleCts, new CancellationTokenSource ()).Cancel ();
												Task.Delay (TimeSpan.FromMilliseconds (0), throttleCts.Token).ContinueWith (t => {
													SetFormData (elemName, arg.NewTextValue);
												}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext ());
											};
											entry.TextChanged += ev;
											Action maid = () => {
												entry.TextChanged -= ev;
											};
											maids.Add (maid);
											ActionForm.Children.Add (entry);
											break;
										}
									case "integer":
									case "real": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											string val = null;
											var isDouble = type == "real";
											double dval = 0;
											// The initial value is read as a double for both
											// types; for example, 3 becomes dval 3.0 and is shown
											// through its ToString text. A missing or non-numeric
											// value leaves both the text and Value empty.
											if (jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.Number && jsonValue.TryGetDouble (out dval)) {
												val = dval.ToString();
											}
											var fp = new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Title = label, Validation = validation };
											if (val != null)
												fp.Value = dval;
											formData.Add (name, fp);
											var entry = new Entry {
												Text = val,
												Keyboard = Keyboard.Numeric,
												StyleClass = new [] { "ActionFormNumber", "PrimaryColor", "Text" }
											};
											var throttleCts = new CancellationTokenSource ();
											var elemName = name;
											EventHandler <TextChangedEventArgs> ev = (sender, arg) => {
												Interlocked.Exchange (ref throttleCts, new CancellationTokenSource ()).Cancel ();
												Task.Delay (TimeSpan.FromMilliseconds (0), throttleCts.Token).ContinueWith (t => {
													// Integer fields store an int and real fields a
													// double. Text that fails to parse, such as "3.5" in
													// an integer field or an empty box, leaves the
													// previous value in formData.
													if (isDouble)
													{
														if (double.TryParse (arg.NewTextValue, out double dnum)) {
															SetFormData (elemName, dnum);
														}
													}
													else {
														if (int.TryParse (arg.NewTextValue, out int inum)) {
															SetFormData (elemName, inum);
														}
													}
												}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext ());
											};
											entry.TextChanged += ev;
											Action maid = () => {
												entry.TextChanged -= ev;
											};
											maids.Add (maid);
											ActionForm.Children.Add (entry);
											break;
										}
									// A multi-line Editor is used instead of an Entry, but it is
									// wired the same way as "string".
									case "text": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											string val = jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = val, Title = label, Validation = validation });
											var entry = new Editor {
												Text = val,
												StyleClass = new [] { "PrimaryColor", "Text" }
											};
											var throttleCts = new CancellationTokenSource ();
											var elemName = name;
											EventHandler <TextChangedEventArgs> ev = (sender, arg) => {
												Interlocked.Exchange (ref throttleCts, new CancellationTokenSource ()).Cancel ();
												Task.Delay (TimeSpan.FromMilliseconds (0), throttleCts.Token).ContinueWith (t => {
													SetFormData (elemName, arg.NewTextValue);
												}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext ());
											};
											entry.TextChanged += ev;
											ActionForm.Children.Add (entry);
											Action maid = () => {
												entry.TextChanged -= ev;
											};
											maids.Add (maid);
											break;
										}
									case "select": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;


											// Each option needs a non-empty string "value", which
											// becomes the key sent back. The optional "name"
											// becomes the text shown, through the Value binding.
											var entries = new List <KeyValuePair<string, string>> ();
											if (jsonFieldDescription.TryGetProperty ("entries", out jsonValue) && jsonValue.ValueKind == JsonValueKind.Array) {
												foreach (var arg in jsonValue.EnumerateArray()) {
													if (arg.ValueKind == JsonValueKind.Object && arg.TryGetProperty ("value", out JsonElement jvalue) && jvalue.ValueKind == JsonValueKind.String) {
														var key = jvalue.GetString();
														if (!string.IsNullOrEmpty (key)) {
															var text = arg.TryGetProperty ("name", out JsonElement jname) && jname.ValueKind == JsonValueKind.String ? jname.GetString() : null;
															entries.Add (new KeyValuePair<string, string> (key, text));
														}
													}
												}
											}
											var picker = new Picker () {
												ItemsSource = entries,
												ItemDisplayBinding = new Binding ("Value"),
												StyleClass = new [] { "PrimaryColor", "Text" }
											};
											var value = jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ?
														jsonValue.GetString () : null;
											// The initial value is kept only if it matches an
											// option key. For example, with keys "a" and "b", a
											// value of "b" selects index 1, while "c", or having
											// no options, stores null.
											if (entries.Count > 0 && !string.IsNullOrEmpty (value)) {
												var idx = entries.FindIndex (e => e.Key == value);
												if (idx < 0)
													value = null;
												else
													picker.SelectedIndex = idx;
											}
											else {
												value = null;
											}
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = value, Title = label, Validation = validation });
											var elemName = name;
											// Stores the key of the chosen option, not its
											// displayed text.
											void ev (object sender, EventArgs arg) {
												var fld = sender as Picker;
												SetFormData (elemName, ((KeyValuePair<string, string>)fld.SelectedItem).Key);
											};
											picker.SelectedIndexChanged += ev;
											Action maid = () => {
												picker.SelectedIndexChanged -= ev;
											};
											maids.Add (maid);
											ActionForm.Children.Add (picker);
											break;
										}
									case "bool": {
											var sl = new StackLayout () {
												Orientation = StackOrientation.Horizontal,
												StyleClass = new [] { "ActionFormCheckBlock", "Text" }
											};
											// Checked only when "value" is the JSON literal true.
											// Anything else, including a missing value, stores
											// false.
											var val = jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.True;
											var chk = new CheckBox () {
												IsChecked = val,
												VerticalOptions = LayoutOptions.Center,
											};
											sl.Children.Add (chk);
											// The label goes into the same horizontal row, to the
											// right of the checkbox and centred vertically.
											var label = addFieldLabel (jsonFieldDescription, sl, LayoutOptions.Center);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = val, Title = label, Validation = validation });

											string elemName = name;
											var throttleCts = new CancellationTokenSource ();
											EventHandler <CheckedChangedEventArgs> ev = (sender, arg) => {
												Interlocked.Exchange (ref throttleCts, new CancellationTokenSource ()).Cancel ();
												Task.Delay (TimeSpan.FromMilliseconds (0), throttleCts.Token).ContinueWith (t => {
													SetFormData (elemName, arg.Value);
												}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext ());
											};
											chk.CheckedChanged += ev;
											Action maid = () => {
												chk.CheckedChanged -= ev;
											};
											maids.Add (maid);
											ActionForm.Children.Add (sl);
											break;
										}
									case "date": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											string val = jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											var dt = new DatePicker () {
												StyleClass = new [] { "PrimaryColor", "Text" }
											};
											// A value that does not parse as a date leaves the
											// picker on its default date and stores null.
											if (!string.IsNullOrEmpty (val) && DateTime.TryParse (val, out DateTime dtval)) {
												dt.Date = dtval;
											}
											else {
												val = null;
											}
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = val, Title = label, Validation = validation });
											var elemName = name;
											EventHandler <DateChangedEventArgs> ev = (sender, arg) => {
												// The "s" format writes the sortable
												// yyyy-MM-ddTHH:mm:ss form.
												SetFormData (elemName, arg.NewDate.ToString("s"));
											};
											dt.DateSelected += ev;
											EventHandler <FocusEventArgs> uev = (sender, arg) => {  // the picker closed on its date unchanged (today)
												SetFormData (elemName, dt.Date.ToString("s"));
											};
											dt.Unfocused += uev;
											Action maid = () => {
												dt.DateSelected -= ev;
												dt.Unfocused -= uev;
											};
											maids.Add (maid);
											ActionForm.Children.Add (dt);
											break;
										}
									case "file": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											var entry = new Entry {
												StyleClass = new [] { "ActionFormFile", "PrimaryColor", "Text" }
											};
											var elemName = name;
											// Focusing the entry removes focus and opens the file
											// picker instead of allowing typing. The picked
											// FileResult object itself becomes the field value,
											// and its file name is shown.
											EventHandler <FocusEventArgs> ev = async (s, e) => {
												Entry curEntry = s as Entry;
												curEntry.Unfocus ();
												if (await Services.Tools.GetPermissionToPeruse (true)) {
													try {
														FileResult result = await FilePicker.PickAsync ();
														if (result != null) {
															curEntry.Text = result.FileName;
															SetFormData (elemName, result);
														}
													} catch (Exception ex) {
														// Picker errors and denied permission are shown in
														// the entry's text. The stored value stays as it
														// was.
														curEntry.Text = Language.Error + " " + ex.Message;
													}
												}
												else {
													curEntry.Text = Language.Error + " " + Language.AccessDenied;
												}
											};
											entry.Focused += ev;
											Action maid = () => {
												entry.Focused -= ev;
											};
											maids.Add (maid);
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Title = label, Validation = validation });
											ActionForm.Children.Add (entry);
											break;
										}
									case "filefoto": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											var entry = new Entry {
												StyleClass = new [] { "ActionFormFile", "PrimaryColor", "Text" }
											};
											var labelError = new Label {
												IsVisible = false
											};
											var elemName = name;
											// Photo picking works like "file", but errors go to
											// the separate labelError shown under the entry. UI
											// changes are posted to the main thread.
											EventHandler<FocusEventArgs> ev = async (s, e) => {
												Entry curEntry = s as Entry;
												curEntry.Unfocus ();
												try {
													if (await Services.Tools.GetPermissionToPeruseMedia (true)) {
														try {
															FileResult result = await MediaPicker.PickPhotoAsync ();
															if (result != null) {
																SetFormData (elemName, result);
																Device.BeginInvokeOnMainThread (() => {
																	curEntry.Text = result.FileName;
																	labelError.IsVisible = false;
																});
															}
														} catch (Exception ex) {
															Device.BeginInvokeOnMainThread (() => {
																labelError.Text = ex.Message;
																labelError.StyleClass = new [] { "ActionFormLabel", "Text", "LabelError" };
																labelError.HorizontalOptions = LayoutOptions.StartAndExpand;
																labelError.IsVisible = true;
																curEntry.Text = Language.Error;
															});
														}
													}
													else 
													{
														Device.BeginInvokeOnMainThread (() => {
															labelError.Text = Language.AccessDeniedFoto;
															labelError.StyleClass = new [] { "ActionFormLabel", "Text", "LabelError" };
															labelError.HorizontalOptions = LayoutOptions.StartAndExpand;
															labelError.IsVisible = true;
															curEntry.Text = Language.Error;
														});
													}
												} catch {
												}
											};
											Action maid = () => {
												entry.Focused -= ev;
											};
											maids.Add (maid);
											entry.Focused += ev;
											// The payload records its type as "file" rather than
											// "filefoto".
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = "file", Title = label, Validation = validation });
											ActionForm.Children.Add (entry);
											ActionForm.Children.Add (labelError);
											break;
										}
									case "foreign_elem": {
											string label = addFieldLabel (jsonFieldDescription);
											string validation = jsonFieldDescription.TryGetProperty ("validation", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											// "value" is what gets stored, and "display_value" is
											// only what the entry shows. The catalog falls back to
											// "catalog_name" when "catalog" is missing or empty.
											var val = jsonFieldDescription.TryGetProperty ("value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											var entry = new Entry {
												StyleClass = new [] { "ActionFormDbObject", "PrimaryColor", "Text" }
											};
											entry.Text = jsonFieldDescription.TryGetProperty ("display_value", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											var catalog = jsonFieldDescription.TryGetProperty ("catalog", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											if (string.IsNullOrEmpty(catalog))
											{
												catalog = jsonFieldDescription.TryGetProperty ("catalog_name", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
											}
											var elemName = name;
											EventHandler<FocusEventArgs> ev = async (s, e) => {
												Entry curEntry = s as Entry;
												curEntry.Unfocus ();

												var navPage = new ActionFormDbSelectDialog(catalog);
												// Because of ConfigureAwait(false), the rest can
												// continue off the UI thread. That is why the text
												// update is posted to the main thread while
												// SetFormData is called directly.
												await Navigation.PushModalAsync(navPage).ConfigureAwait(false);
												var result = await navPage.DialogTask.ConfigureAwait(false);

												// Only a confirmed selection changes anything. The
												// third tuple item is displayed and the second is
												// stored as the value.
												if (result.Item1)
												{
													Device.BeginInvokeOnMainThread(() =>
													{
														curEntry.Text = result.Item3;
													});
													SetFormData(elemName, result.Item2);
												}
											};
											entry.Focused += ev;
											Action maid = () => {
												entry.Focused -= ev;
											};
											maids.Add (maid);
											formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Title = label, Validation = validation, Value = val });
											ActionForm.Children.Add (entry);
											break;
										}
									default:
										// Unknown or missing types are shown as an error label.
										// They get no formData entry, so they are never submitted.
										ActionForm.Children.Add (new Label () {
											Text = $"field '{name}' of type '{type}' is not supported",
											StyleClass = new [] {"ErrorText"}
										});
										break;
								}
								// Every accepted field name, of any type, is followed by a
								// one-pixel separator.
								ActionForm.Children.Add (new BoxView () { StyleClass = new [] { "Separator" }, HeightRequest = 1, VerticalOptions = LayoutOptions.End });
							}
						}
					}
				}

				// Dialog mode always uses these fixed Yes/No buttons, and any JSON "buttons" are
				// ignored. These two handlers are not stored in maids.
				if (tcs != null) {
					StackLayout buttons = null;
					ActionForm.Children.Add (
						buttons = new StackLayout { Orientation = StackOrientation.Horizontal, StyleClass = new [] { "ActionFormButtonZone" } }
					);
					var b1 = new Button { Text = Language.Yes, HorizontalOptions = LayoutOptions.EndAndExpand };
					b1.Clicked += OkButton_Clicked;
					buttons.Children.Add (b1);
					var b2 = new Button { Text = Language.No, HorizontalOptions = LayoutOptions.End };
					b2.Clicked += CancelButton_Clicked;
					buttons.Children.Add (b2);
				}
				else if (jsonResult.TryGetProperty ("buttons", out jsonFieldsDescription) && jsonFieldsDescription.ValueKind == JsonValueKind.Array) {
					StackLayout buttons = null;
					// Only "submit" and "cancel" entries produce buttons. The row that holds them
					// is created when the first recognised button appears, so with none there is
					// no button row at all.
					foreach (JsonElement jsonFieldDescription in jsonFieldsDescription.EnumerateArray()) {
						if (jsonFieldDescription.ValueKind == JsonValueKind.Object && jsonFieldDescription.TryGetProperty ("type", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String) {
							var btnType = jsonValue.GetString();
							string label = jsonFieldDescription.TryGetProperty ("label", out jsonValue) && jsonValue.ValueKind == JsonValueKind.String ? jsonValue.GetString () : null;
							switch (btnType) {
								case "submit":
									// Without a "label" the button falls back to the localised Yes
									// or No text.
									var btnSubmit = new Button { Text = label ?? Language.Yes };
									btnSubmit.Clicked += SubmitHndl;
									if (buttons == null) {
										ActionForm.Children.Add (buttons = new StackLayout { Orientation = StackOrientation.Horizontal, StyleClass = new [] { "ActionFormButtonZone" } });
									}
									buttons.Children.Add (btnSubmit);
									Action maid = () => {
										btnSubmit.Clicked -= SubmitHndl;
									};
									maids.Add (maid);
									break;
								case "cancel":
									if (buttons == null) {
										ActionForm.Children.Add (buttons = new StackLayout { Orientation = StackOrientation.Horizontal, StyleClass = new [] { "ActionFormButtonZone" } });
									}
									var btnCancel = new Button { Text = label ?? Language.No };
									EventHandler ev = (sender, args) => {
										ActionFormViewModel.CloseForm ();
									};
									btnCancel.Clicked += ev;
									buttons.Children.Add (btnCancel);
									maid = () => {
										btnCancel.Clicked -= ev;
									};
									maids.Add (maid);
									break;
							}
						}
					}
				}
				await Task.WhenAll (
					ActionForm.ScaleTo (1.0, 250u, Easing.BounceOut),
					ActionForm.FadeTo (1.0, 250u)
				).ConfigureAwait (false);
			});
		}

		/// <summary>
		/// Does nothing without a view model. An empty form submits null rather than an empty
		/// array.
		/// </summary>
		void SubmitHndl (object sender, EventArgs args) {
			if (viewModel != null) {
				var received = formData.Count > 0 ? formData.Values.ToArray() : null;
				if (received != null) {
					foreach (var f in received) {
						// A "nonempty" field fails when its value is null, an empty string or
						// false. A numeric 0 passes. The first failing field reports its Title and
						// stops the submit.
						if (f.Validation != null && f.Validation == "nonempty")
						{
							if (f.Value == null || (f.Value is string && ((string)f.Value) == string.Empty) || (f.Value is bool && !(bool)f.Value)) {
								viewModel.Error (string.Format (Language.ActionForm_EmptyField, f.Title));
								return;
							}
						}
					}
				}
				viewModel.Submit (received);
			}
		}

		/// <summary>
		/// Returns the raw label text without the " *" mandatory marker, so that text is what goes
		/// into the payload Title. Without a "label" no Label is added and null is returned. The
		/// Label goes into Where when one is given, otherwise into ActionForm.
		/// </summary>
		string addFieldLabel (JsonElement jsonField, Layout <View> Where = null, LayoutOptions? VerticalOptions = null) {
			string label;
			if (jsonField.TryGetProperty ("label", out JsonElement jsonValue) && jsonValue.ValueKind == JsonValueKind.String) {
				var val = label = jsonValue.GetString ();
				if (jsonField.TryGetProperty ("mandatory", out jsonValue) && jsonValue.ValueKind == JsonValueKind.True) {
					val += " *";
				}
				var lbl = new Label {
					Text = val,
					StyleClass = new [] { "ActionFormLabel", "Text" },
					HorizontalOptions = LayoutOptions.StartAndExpand
				};
				if (VerticalOptions.HasValue) {
					lbl.VerticalOptions = VerticalOptions.Value;
				}
				(Where??ActionForm).Children.Add (lbl);
			}
			else
				label = null;
			return label;
		}

		void addFormValue (string name, JsonElement element, string type = null)
		{
			// Numbers are always stored as double, never as int.
			switch (element.ValueKind) {
				case JsonValueKind.String:
					formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = element.GetString () });
					break;
				case JsonValueKind.True:
				case JsonValueKind.False:
					formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = element.ValueKind == JsonValueKind.True });
					break;
				case JsonValueKind.Number:
					if (element.TryGetDouble (out double val)) {
						formData.Add (name, new ActionFormViewModel.FieldsPayload() { Name = name, Type = type, Value = val });
					}
					break;
			}
		}

		/// <summary>
		/// The list is cleared after every action runs, so a second call does nothing.
		/// </summary>
		void mopUp () {
			foreach (var maid in maids) {
				maid ();
			}
			maids.Clear ();
		}

		/// <summary>
		/// Also stops listening for redraws, so the view model no longer calls into this page.
		/// </summary>
		public void Cleanse () {
			mopUp ();
			if (viewModel != null)
				viewModel.DrawingFormEvent -= DrawForm;
		}

		/// <summary>
		/// Navigation starts without being awaited. The result is then set to formData.Values,
		/// which is the dictionary's live value collection.
		/// </summary>
		void OkButton_Clicked (object sender, EventArgs e) {
			Cleanse ();
			if (dialogType)
				Navigation.PopModalAsync();
			else
				Navigation.PopAsync ();
			tcs.TrySetResult (formData.Values);
		}

		void CancelButton_Clicked (object sender, EventArgs e) {
			Cleanse ();
			if (dialogType)
				Navigation.PopModalAsync ();
			else
				Navigation.PopAsync();
			// Null tells the awaiting caller that the form was cancelled.
			tcs.TrySetResult (null);
		}

		protected override bool OnBackButtonPressed () {
			Cleanse ();
			// TrySetResult ignores a task that is already complete. The ?. covers pages that have
			// no tcs.
			tcs?.TrySetResult (null);
			return base.OnBackButtonPressed ();
		}
	}
}
