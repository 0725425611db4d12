/*
 * Drives one server action form. The constructor derives the form code and aux parameters from the
 * item and starts loadForm, whose JSON reply is drawn once the page has appeared. Submit posts the
 * values as multipart data, sending picked files as streamed parts and everything else as one JSON
 * object. Card templates found in any form JSON accumulate, replacing entries with the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using PriteTro.CollectionStuff.Data;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Resources;
using PriteTro.Services;
using PriteTro.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriteTro.ViewModels
{
	// An action form (item of type ActionForm, RURL "FORMACTION=code[?aux]"): loads the form from the server,
	// hands it to the page through DrawingFormEvent, submits the values and handles the server's reply.
	public class ActionFormViewModel : BaseViewModel
	{
		/// <summary>
		/// One form field as the page reports it; only Name and Value are read when submitting.
		/// </summary>
		public class FieldsPayload
		{
			public string Name { get; set; }
			public string Type { get; set; }
			public string Title { get; set; }
			public string Validation { get; set; }
			public object Value { get; set; }
		}

		public delegate void DrawingFormHandler(JsonElement json, string formFieldsProperty);
		public event DrawingFormHandler DrawingFormEvent;

		const string fieldsProperty = "fields";

		public Item Item { get; }
		public List<KeyValuePair<string, string>> CardXamlTemplates { get; private set; }

		string code;
		string auxParams;

		public ActionFormViewModel(Item item)
		{
			Item = item;
			if (item != null)
			{
				// Strips the FORMACTION prefix and any '=' or ':' after it, e.g.
				// "FORMACTION=ord?x=1" gives code "ord" and aux "x=1". An RURL without the prefix
				// is split as it is.
				splitCode(item.RURL?.StartsWith("FORMACTION") == true ? item.RURL.Substring(10).TrimStart('=', ':') : item.RURL, out code, out auxParams);
				// With no code, the item id is used as the form code.
				if (string.IsNullOrEmpty(code))
					code = item.ID;
				if (!string.IsNullOrWhiteSpace(item.Text) && item.Text.TrimStart().StartsWith("{"))
				{
					try { takeTemplates(JsonDocument.Parse(item.Text).RootElement); }
					catch (JsonException) { }
				}
				loadForm();
			}
		}

		async void loadForm()
		{
			var form = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("mode", "action"),
				new KeyValuePair<string, string>("code", code),
				new KeyValuePair<string, string>("aux_p", auxParams)
			};
			// ConfigureAwait(false) means the reply is handled off the UI thread, which is why
			// handleReply marshals the first draw to the main thread.
			var ret = await send(new FormUrlEncodedContent(form)).ConfigureAwait(false);
			if (ret.Success)
				handleReply(ret, false);
		}

		public async Task Submit(FieldsPayload[] fields, string actionCode = null)
		{
			// An explicit action code replaces both code and aux for this submit only; the stored
			// ones stay.
			string sCode = code, sAux = auxParams;
			if (actionCode != null)
				splitCode(actionCode, out sCode, out sAux);

			var values = new Dictionary<string, object>();
			var content = new MultipartFormDataContent();
			content.Add(new StringContent("action"), "mode");
			content.Add(new StringContent(sCode ?? ""), "code");
			content.Add(new StringContent(sAux ?? ""), "aux_p");
			var streams = new List<Stream>();
			try
			{
				// Null fields and nameless entries are skipped. With no fields at all, the request
				// still carries mode, code, aux_p and an empty JSON object.
				foreach (var f in fields ?? new FieldsPayload[0])
				{
					if (string.IsNullOrEmpty(f?.Name))
						continue;
					// Each picked file is sent as a separate stream part named after its field;
					// its stream stays open until the request has been sent.
					if (f.Value is FileResult file)
					{
						var stream = File.OpenRead(file.FullPath);
						streams.Add(stream);
						content.Add(new StreamContent(stream), f.Name, file.FileName);
					}
					else
						values[f.Name] = f.Value;
				}
				content.Add(new StringContent(JsonSerializer.Serialize(values, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })), "fields_json");
			}
			catch (Exception e)
			{
				streams.ForEach(s => s.Dispose());
				Error(e.Message);
				return;
			}

			var ret = await send(content).ConfigureAwait(false);
			streams.ForEach(s => s.Dispose());
			if (ret.Success)
				handleReply(ret, true);
		}

		// A result or command string: a form/result JSON is drawn, anything else runs as collection commands (ALERT=..;CLOSE).
		public void ProcessResultCore(string result)
		{
			if (string.IsNullOrWhiteSpace(result))
				return;
			result = result.Trim();
			if (result.StartsWith("{"))
			{
				try
				{
					drawForm(JsonDocument.Parse(result).RootElement);
				}
				catch (JsonException e)
				{
					Error("JSON parse error: " + e.Message);
				}
				return;
			}
			// ACTION=code?aux alone (a template's button): there is no collection row, so it goes to the server as this form's submit.
			if (result.StartsWith("ACTION=") && !result.Contains(';'))
			{
				// The seven characters of "ACTION=" are cut off, e.g. "ACTION=save?id=7" submits
				// with code save and aux id=7. The submit is not awaited.
				_ = Submit(null, result.Substring(7));
				return;
			}
			CollectionTools.ProcessCommand(result, null);
		}

		public static void CloseForm()
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				var mainPage = App.MainPageInstance;
				if (mainPage == null)
					return;
				var modal = mainPage.Navigation.ModalStack.LastOrDefault();
				// The form may be the modal itself or the current page of a modal NavigationPage;
				// in either case the whole modal is popped.
				if (modal is ActionFormPage || (modal as NavigationPage)?.CurrentPage is ActionFormPage)
				{
					await mainPage.Navigation.PopModalAsync();
					return;
				}
				if (mainPage.Detail is NavigationPage navPage && navPage.CurrentPage is ActionFormPage)
				{
					// A form at the root of the Detail cannot be popped, so the app goes to the
					// default menu page instead.
					if (navPage.Navigation.NavigationStack.Count > 1)
						await navPage.PopAsync();
					else
						await mainPage.NavigateFromMenuBlind("default");
				}
			});
		}

		public void Error(string message)
		{
			Tools.DisplayError(message);
		}

		async Task<WTDataFeedResponse> send(HttpContent content)
		{
			var request = new HttpRequestMessage(HttpMethod.Post, Connector.BuildUri(CollectionTools.servicePath)) { Content = content };
			WTDataFeedResponse ret;
			doViewModelThrobber(true);
			try
			{
				var httpResponse = await Connector.Client.SendAsync(request).ConfigureAwait(false);
				string data = httpResponse.IsSuccessStatusCode ? await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
				ret = new WTDataFeedResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase, httpResponse.IsSuccessStatusCode, data);
				CollectionTools.SetSessionID(httpResponse);
			}
			catch (Exception)
			{
				// Any network failure becomes status -1 with a generic error text, so callers only
				// need to check Success.
				ret = new WTDataFeedResponse(-1, Language.Error1, false, null);
			}
			doViewModelThrobber(false);

			if (!ret.Success)
			{
				// A 401 stores an authorization error message in the settings and opens the
				// settings page instead of showing an alert.
				if (ret.Status == 401)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						Storage.Setting(SettingType.settings_error, "Ошибка авторизации. Неверный пароль");
						App.MainPageInstance.NavigateFromMenuBlind("settings");
					});
				}
				else
					Error($"[{ret.Status}] {ret.StatusText}");
			}
			return ret;
		}

		// <JSON> holds a form (or a result form) to draw; <result> holds a result/command string.
		void handleReply(WTDataFeedResponse ret, bool submitted)
		{
			var json = ret.Content?.Root?.Element("JSON")?.Value;
			var result = ret.Content?.Root?.Element("result")?.Value;
			if (!string.IsNullOrWhiteSpace(json))
			{
				try
				{
					var root = JsonDocument.Parse(json).RootElement;
					takeTemplates(root);
					// A reply to a submit is drawn at once, while the first form is deferred to
					// the UI thread until its page has appeared.
					if (submitted)
						drawForm(root);
					else
						Device.BeginInvokeOnMainThread(() => drawWhenShown(root));
				}
				catch (JsonException e)
				{
					Error("JSON parse error: " + e.Message);
				}
			}
			// A result string takes precedence. A submitted form whose reply has neither JSON nor
			// a result closes, but only when the model has an item.
			if (!string.IsNullOrWhiteSpace(result))
				ProcessResultCore(result);
			else if (submitted && string.IsNullOrWhiteSpace(json) && Item != null)
				CloseForm();
		}

		void drawForm(JsonElement form)
		{
			DrawingFormEvent?.Invoke(form, fieldsProperty);
		}

		// The first form waits until its page has appeared (on the UI thread, where the page tells it so).
		void drawWhenShown(JsonElement form)
		{
			if (PageAppeared)
			{
				drawForm(form);
				return;
			}
			// The handler removes itself before drawing, so it runs only once even if the page
			// appears again.
			Action handler = null;
			handler = () =>
			{
				PageAppearedDlgEvent -= handler;
				drawForm(form);
			};
			PageAppearedDlgEvent += handler;
		}

		// "xamlcardtemplates": [["form_id", "url-encoded XAML"], ...], as in collections.
		void takeTemplates(JsonElement root)
		{
			if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("xamlcardtemplates", out var templates) || templates.ValueKind != JsonValueKind.Array)
				return;
			foreach (var t in templates.EnumerateArray())
			{
				if (t.ValueKind != JsonValueKind.Array || t.GetArrayLength() < 2 || t[0].ValueKind != JsonValueKind.String || t[1].ValueKind != JsonValueKind.String)
					continue;
				string name = t[0].GetString(), xaml = HttpUtility.UrlDecode(t[1].GetString());
				if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(xaml))
					continue;
				CardXamlTemplates ??= new List<KeyValuePair<string, string>>();
				CardXamlTemplates.RemoveAll(k => k.Key == name);
				CardXamlTemplates.Add(new KeyValuePair<string, string>(name, xaml));
			}
		}

		static void splitCode(string codeAndParams, out string sCode, out string sAux)
		{
			sCode = codeAndParams;
			sAux = string.Empty;
			// Only a '?' after the first character splits, e.g. "a?b" gives "a" and "b", while
			// "?b" stays whole as the code with empty aux. Null gives a null code and empty aux.
			int separator = codeAndParams?.IndexOf('?') ?? -1;
			if (separator > 0)
			{
				sAux = codeAndParams.Substring(separator + 1);
				sCode = codeAndParams.Substring(0, separator);
			}
		}
	}
}
