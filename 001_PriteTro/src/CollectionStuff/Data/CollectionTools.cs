/*
 * Turns server collection JSON into column and row objects and Xamarin.Forms views, and runs the
 * command strings and JSON command-sender scripts that those views trigger. ParseCollectionJSON
 * and ShapeColumnDestiny build a Collection whose rows hold BrandedValue fields.
 * ConjureViewByColumn renders each cell, wires buttons to ProcessCommand and records editable
 * controls in a cache the caller supplies. ProcessCommand walks a semicolon-separated command
 * list, and navigation commands park the remaining commands until the opened page is closed.
 * Server calls are form POSTs to servicePath through Connector.Client, and images go through an
 * ImageCacher whose cache and subscriber maps coordinate requests for the same URL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

using PriteTro.CollectionStuff.Data;
using PriteTro.CollectionStuff.Controls;
using PriteTro.Controls;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Services;
using PriteTro.Views;
using PriteTro.Resources;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

using static PriteTro.Services.Logger;
using static PriteTro.Data.Storage;
using static PriteTro.CollectionStuff.Controls.ImageCacher;

namespace PriteTro.CollectionStuff.Data
{
    using static Collection;

    /// <summary>
    /// Holds no mutable state of its own; state comes from the arguments, the ImageCacher passed in
    /// and the app's current navigation page.
    /// </summary>
    public static class CollectionTools
    {
        /// <summary>
        /// Relative endpoint used by ExecuteCollection, ExecuteAction and ExecuteActionResult;
        /// Connector.BuildUri resolves it, and each request is a form POST told apart by its "mode"
        /// field.
        /// </summary>
        public static readonly string servicePath = "/mobileservice/web/basic-list.xml";

        /// <summary>
        /// Writes a BrandedValue as a JSON token chosen by its Type tag, so a record sent to the
        /// server keeps numbers and booleans unquoted; JSONizeDataElement registers it for that
        /// purpose.
        /// </summary>
        public class DictionaryOfBrandedWriter : JsonConverter<BrandedValue>
        {
            /// <summary>
            /// Reading takes only a string token and converts it implicitly, so the Type tag
            /// written by Write is not restored; Utf8JsonReader.GetString throws on a number or
            /// boolean token.
            /// </summary>
            public override BrandedValue Read(
                ref Utf8JsonReader reader,
                Type type,
                JsonSerializerOptions options)
            {
                return reader.GetString();
            }

            public override void Write(
                Utf8JsonWriter writer,
                BrandedValue value,
                JsonSerializerOptions options)
            {
                // The text is reparsed with the current culture, as JsonPropertyToBrandedValue
                // stored doubles through ToString. Example: ("3.5", double) writes 3.5, while
                // ("abc", double) writes null instead of failing the whole serialization.
                if (value.Type == typeof(double))
                {
                    if (Double.TryParse(value.Value, out double val))
                    {
                        writer.WriteNumberValue(val);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                }
                else if (value.Type == typeof(int))
                {
                    if (Int32.TryParse(value.Value, out int val))
                    {
                        writer.WriteNumberValue(val);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                }
                else if (value.Type == typeof(bool))
                {
                    // Stored booleans come from JsonValueKind names, "True" or "False", which
                    // Boolean.TryParse accepts without regard to case.
                    if (Boolean.TryParse(value.Value, out bool val))
                    {
                        writer.WriteBooleanValue(val);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                }
                else
                {
                    // Every other tag, including Array and object, is written as the string from
                    // ToString, so such values never come out as nested JSON.
                    writer.WriteStringValue(value.ToString());
                }
            }
        }

        /// <summary>
        /// Converts one JSON value into a BrandedValue carrying text plus a Type tag;
        /// ConjureViewByColumn and DictionaryOfBrandedWriter branch on that tag. Arrays and objects
        /// keep their raw JSON text so List columns and syncForm can parse them again later.
        /// </summary>
        public static BrandedValue JsonPropertyToBrandedValue(JsonElement element)
        {
            BrandedValue ret;

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    ret = element.GetString();
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // The text is the enum member name, so true becomes "True" and false "False";
                    // ConjureViewByColumn compares checkbox values against "True".
                    ret = new BrandedValue(element.ValueKind.ToString(), typeof(Boolean));
                    break;
                case JsonValueKind.Number:
                    // TryGetDouble fails only for numbers outside double range, such as 1e400,
                    // which then fall through to the untyped value below.
                    if (element.TryGetDouble(out double numberValue))
                    {
                        ret = new BrandedValue(numberValue.ToString(), typeof(Double));
                    }
                    else
                    {
                        goto default;
                    }
                    break;
                case JsonValueKind.Array:
                    ret = new BrandedValue(element.GetRawText(), typeof(Array));
                    break;
                case JsonValueKind.Object:
                    ret = new BrandedValue(element.GetRawText(), typeof(object));
                    break;
                default:
                    // JSON null, undefined and out-of-range numbers all end up with neither text
                    // nor a type.
                    ret = new BrandedValue(null, null);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Searches for a named element by calling FindByName on the start element and then on each
        /// ancestor, so a name registered in an enclosing name scope, such as the page around a
        /// list cell, is still found. Returns the first match, or null.
        /// </summary>
        public static Element GetElementByName(Element obj, string name)
        {
            Element retElem = null;

            Element current = obj;
            int level = 0;
            do
            {
                retElem = current.FindByName(name) as Element;
                if (retElem != null)
                {
                    break;
                }
                else
                {
                    current = current.Parent;
                }

                // Safeguard
                if (current == null || level > 1000)
                {
                    // Stops once the root has been searched without a match, or after about a
                    // thousand ancestors in case the Parent chain never reaches null.
                    break;
                }
                level++;
            } while (true);

            return retElem;
        }

        /// <summary>
        /// Parses the text and hands back its root element; invalid JSON throws JsonException to
        /// the caller.
        /// </summary>
        private static JsonElement GetJsonObject(string json)
        {
            return JsonDocument.Parse(json).RootElement;
        }

        /// <summary>
        /// Builds a new binding context instead of editing the old one, so assigning it to
        /// BindingContext makes Xamarin.Forms re-evaluate the bindings. Fields are copied as
        /// strings, the named field gets the new value, and it is appended when absent. Example:
        /// {img:"a.png", name:"x"} with ("img","b.png") gives {img:"b.png", name:"x"}; with
        /// ("tag","1") it gives {img:"a.png", name:"x", tag:"1"}.
        /// </summary>
        public static CellDynamicBinding UpdateContext(String field, string value, CellDynamicBinding context)
        {
            bool added = true;

            // The copy belongs to a new Collection created with a null id, not to the source
            // record's collection, so it carries only the fields.
            DataElement newContext = new DataElement(new Collection(null, true));

            foreach (var item in context.Field)
            {
                var cellvalue = item.Value.ToString();
                if (item.Key == field)
                {
                    cellvalue = value;
                    // Clearing the flag records that the field already existed, so it is not
                    // appended a second time after the loop.
                    added = false;
                }
                newContext.Add(new KeyValuePair<string, BrandedValue>(item.Key, cellvalue));
            }

            if (added)
            {
                newContext.Add(new KeyValuePair<string, BrandedValue>(field, value));
            }

            return new CellDynamicBinding(newContext);
        }

        #region ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ PROCESSORS

        /// <summary>
        /// Runs the scripted UI reactions attached to a control. obj is the control that fired, and
        /// its AutomationId picks an array of steps from a JSON object such as
        /// {"btn1":[{"command":"setColor","param":"#FF0000"}]}. Steps run in order, and animations
        /// are awaited before the next step starts. Because the method is async void, callers
        /// cannot await it or catch its exceptions.
        /// </summary>
        public static async void ProcessCommandSender(object obj, DataElement data)
        {
            if(data == null || obj == null)
            {
                return;
            }

            // The script comes from the event data itself first; when that has no commandSender
            // field, it falls back to the binding context of the element named by contextElement,
            // searched from obj up through its ancestors.
            string commandSender = data.GetValue("commandSender");
            if (commandSender == null)
            {
                var p = data.GetValue("contextElement");
                if (p != null)
                {
                    // The contextElement name is trimmed before lookup, so stray spaces around it
                    // in the data do not matter.
                    var sendElem = GetElementByName(obj as Element, p.ToString().Trim()) as VisualElement;
                    if(sendElem != null)
                    {
                        try
                        {
                            var c = sendElem.BindingContext;
                            if(c != null)
                            {
                                // The checks compare exact types, so a subclass of
                                // CellDynamicBinding or DataElement leaves commandSender null and
                                // processing ends.
                                if(c.GetType()==  typeof(CellDynamicBinding))
                                {
                                    commandSender = (c as CellDynamicBinding).Field.GetValue("commandSender");
                                }
                                else if(c.GetType() == typeof(DataElement))
                                {
                                    commandSender = (c as DataElement).GetValue("commandSender");
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            if(commandSender == null)
            {
                return;
            }

            // A JSON array or scalar here ends processing silently at the next check; only an
            // object keyed by AutomationId is used.
            JsonElement element = GetJsonObject(commandSender);

            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }


            var myid = (obj as VisualElement).AutomationId;

            // Controls without an AutomationId, or without an array under their id, do nothing.
            if (myid == null || (!element.TryGetProperty(myid, out JsonElement elems)) || (elems.ValueKind != JsonValueKind.Array))
            {
                return;
            }

            foreach (JsonElement e in elems.EnumerateArray())
            {
                // Steps without a command are skipped; the others act on obj unless elem redirects
                // them.
                if (!e.TryGetProperty("command", out JsonElement prop))
                {
                    continue;
                }

                VisualElement targetElem = obj as VisualElement;

                // A non-blank elem names another element as the target; if no element of that name
                // is found, the step still acts on obj.
                if (e.TryGetProperty("elem", out JsonElement elem))
                {
                    if (elem.GetString().Trim() != "")
                    {
                        var elem2 = GetElementByName(obj as Element, elem.GetString().Trim()) as VisualElement;
                        if (elem2 != null)
                        {
                            targetElem = elem2;
                        }
                    }
                }
                // The refresh element is the one whose BindingContext setField and toggleImg
                // replace; it defaults to the target and can be redirected with refreshName, for
                // instance to a whole cell while the target is its image.
                VisualElement targetRefreshElement = targetElem;

                if (e.TryGetProperty("refreshName", out JsonElement refreshName))
                {
                    var refreshElem = GetElementByName(obj as Element, refreshName.GetString().Trim()) as VisualElement;
                    if (refreshElem != null)
                    {
                        targetRefreshElement = refreshElem;
                    }
                }

                // parObj is reused by each case below as the out variable that receives the step's
                // param.
                JsonElement parObj = new JsonElement();

                switch (prop.GetString())
                {
                    case "setColor":
                        if (e.TryGetProperty("param", out parObj))
                        {
                            // param must be a colour string that Color.FromHex accepts, such as
                            // "#FF0000".
                            targetElem.BackgroundColor = Color.FromHex(parObj.GetString());
                        }
                        break;

                    // Toggles the target with a fade: collapsing fades to 0 over 100 ms before
                    // hiding, so the fade is visible, while expanding shows the element first and
                    // then fades it to 1 over 200 ms.
                    case "accordion":
                        {
                            VisualElement accordionContainer = targetElem;
                            var CurrRadio = accordionContainer.BindingContext;

                            if (accordionContainer != null)
                            {
                                if (accordionContainer.IsVisible) // Collapse
                                {
                                    await Task.WhenAll(
                                        accordionContainer.FadeTo(0, 100, Easing.SinIn)
                                    );
                                    accordionContainer.IsVisible = false;
                                }
                                else
                                {
                                    accordionContainer.IsVisible = true;
                                    await Task.WhenAll(
                                        accordionContainer.FadeTo(1, 200, Easing.SinIn)
                                    );
                                }
                            }
                        }
                            break;
                    // Cycles an image field through the list in param, for example
                    // ["a.png","b.png","c.png"]. The field name is img unless field overrides it,
                    // and the target must be an Image bound to a CellDynamicBinding.
                    case "toggleImg":
                        {
                            if (e.TryGetProperty("param", out parObj))
                            {
                                Image image = targetElem as Image;
                                string field = "img";

                                if (e.TryGetProperty("field", out JsonElement prop2))
                                {
                                    field = prop2.GetString();
                                }

                                if (parObj.ValueKind != JsonValueKind.Array)
                                {
                                    break;
                                }

                                var cxt = image.BindingContext as CellDynamicBinding;
                                if(cxt == null)
                                {
                                    break;
                                }

                                {
                                    string curImage = cxt.Field.GetValue(field);

                                    // Example with [a,b,c]: current b gives index 1, so the next
                                    // is 2 (c); current c gives index 2, and since 3 is not
                                    // greater than 3 the cycle wraps to 0; a current value not in
                                    // the list gives index -1 and so also picks 0.
                                    int nextImage = 0;
                                    if (curImage != null)
                                    {
                                        var l = parObj.EnumerateArray().ToList();
                                        var s = l.FindIndex(_e => _e.GetString() == curImage);
                                        if (parObj.EnumerateArray().ToArray().Length > s + 1)
                                        {
                                            nextImage = s + 1;
                                        }
                                    }

                                    // The chosen entry goes into the refresh element's context,
                                    // which can differ from the Image whose context supplied the
                                    // current value.
                                    targetRefreshElement.BindingContext = UpdateContext(field, parObj.EnumerateArray().ToArray()[nextImage].ToString(), targetRefreshElement.BindingContext as CellDynamicBinding);
                                }
                            }
                        }
                            break;

                    // Only rotation is handled: param must look like
                    // {"animation":"rotate","param":{"deg":90,"time":250}}, with the animation
                    // name compared after lower-casing. Missing or non-numeric deg and time
                    // default to 0, and RelRotateTo turns relative to the current angle.
                    case "animation":
                        if (e.TryGetProperty("param", out parObj))
                        {
                            if (parObj.ValueKind != JsonValueKind.Object)
                            {
                                break;
                            }

                            if (!parObj.TryGetProperty("animation", out JsonElement prop1) || !parObj.TryGetProperty("param", out JsonElement prop2) || prop1.GetString().ToLower() != "rotate")
                            {
                                break;
                            }

                            int deg = 0, time = 0;
                            if (prop2.TryGetProperty("deg", out JsonElement rot) && rot.ValueKind == JsonValueKind.Number)
                            {
                                deg = rot.GetInt32();
                            }
                            if (prop2.TryGetProperty("time", out JsonElement duration) && duration.ValueKind == JsonValueKind.Number)
                            {
                                time = duration.GetInt32();
                            }

                            await Task.WhenAll(
                                    targetElem.RelRotateTo(deg, (uint)time)
                                );
                        }
                        break;
                    
                    // Writes param as a string into a field of the refresh element's context,
                    // field "name" by default; UpdateContext appends the field if the context
                    // lacks it.
                    case "setField":
                        if (e.TryGetProperty("param", out parObj))
                        {
                            string trgfield = "name";
                            if(e.TryGetProperty("field", out JsonElement fld))
                            {
                                trgfield = fld.GetString();
                            }
                            targetRefreshElement.BindingContext = UpdateContext(trgfield, parObj.GetString(), targetRefreshElement.BindingContext as CellDynamicBinding);
                        }
                        break;
                    // Always flips the target's visibility, and also flips a second control when
                    // param names one through toggleName; each flip is independent, so two
                    // controls that start in different states trade states.
                    case "toggleVisible":
                        {
                            if (e.TryGetProperty("param", out parObj))
                            {
                                if (parObj.TryGetProperty("toggleName", out JsonElement tName))
                                {
                                    var toggleControl = GetElementByName(obj as Element, tName.ToString()) as VisualElement;
                                    toggleControl.IsVisible = !toggleControl.IsVisible;
                                }
                            }
                            targetElem.IsVisible = !targetElem.IsVisible;
                        }
                        break;

                    // Passes the raw JSON text of param, or an empty string when there is none, to
                    // an EditFoto built around the target and initializes it.
                    case "EditFotoControlInit":
                        string par = "";
                        if (e.TryGetProperty("param", out parObj))
                        {
                            par = parObj.GetRawText();
                        }
                        EditFoto photo = new EditFoto(targetElem, par);
                        photo.Init();
                        break;

                    default:
                        break;
                }
            }

            return;
        }

        /// <summary>
        /// Runs a semicolon-separated command string such as "ACTION=save;ALERT=Saved;CLOSE"
        /// against a data record. A command that leaves lastOneDone false ends the loop. Navigation
        /// commands instead hand the rest to waitToContinueCommandProcessing or to the reloaded
        /// page, so those commands run later.
        /// </summary>
        public static async void ProcessCommand(string sCommandPack, DataElement dataElement)
        {
            if (sCommandPack == null)
            {
                return;
            }

            Logger.Get?.WriteLine($"Processing command \"{sCommandPack}\"");

            string[] allCommands = sCommandPack.Split(';');
            // Blank parts are dropped first, so "A;;B" runs A then B, and commands.Skip(c + 1)
            // passes on exactly the commands not yet run.
            var commands = allCommands.Where(s => !String.IsNullOrWhiteSpace(s)).ToArray();
            for(int c = 0; c < commands.Length; c++)
            {
                var sCommandFull = commands[c];
                bool lastOneDone = false;
                if (String.IsNullOrEmpty(sCommandFull))
                {
                    continue;
                }

                string sCommandName;
                string sCommandParam;

                // Only an '=' after the first character splits a part: "OPENDOC=d1,x=y" gives name
                // OPENDOC and parameter "d1,x=y", while "=x" is kept whole as the name with no
                // parameter.
                int idx = sCommandFull.IndexOf("=");
                if (idx > 0)
                {
                    sCommandParam = sCommandFull.Substring(idx + 1);
                    sCommandName = sCommandFull.Substring(0, idx);
                }
                else
                {
                    sCommandName = sCommandFull;
                    sCommandParam = null;
                }

                switch (sCommandName)
                {
                    // The parameter is the detail window id; OpenDetailedWindow queues the push on
                    // the main thread, so the next command can run before the card is visible.
                    case "@OPENCARD":
                    case "OPENCARD":
                        if (dataElement != null)
                        {
                            // Detailed view of current data
                            OpenDetailedWindow(sCommandParam, dataElement);
                            lastOneDone = true;
                        }
                        else
                        {
                            Logger.Get?.WriteLine($"Command \"{sCommandName}\" failed, no data");
                            lastOneDone = false;
                        }
                        break;

                    // The parameter has the form item,vars,popup, for example
                    // "doc1,a%3D1%3Bb%3D2,1": the item id, URL-encoded variables split on ';'
                    // after decoding (here a=1 and b=2), and an optional popup flag read by
                    // ConvertOr.XmlBool. The encoding keeps ';' and ',' inside the variables from
                    // breaking the outer splits. OPENDETAIL differs only in the detail flag it
                    // passes.
                    case "OPENDETAIL":
                    case "OPENDOC":
                        String[] itemDescription = sCommandParam.Split(',');
                        if (itemDescription.Length == 0)
                        {
                            lastOneDone = false;
                            break;
                        }

                        bool popup = false;
                        List<string> wvars = null;
                        if (itemDescription.Length > 1)
                        {
                            string wvarsPack = HttpUtility.UrlDecode(itemDescription[1]);
                            if (!String.IsNullOrWhiteSpace(wvarsPack))
                            {
                                wvars = wvarsPack.Split(';').ToList();
                            }
                            if (itemDescription.Length > 2)
                            {
                                popup = ConvertOr.XmlBool(itemDescription[2]);
                            }
                        }

                        // Navigation is awaited on the main thread; only on success are the
                        // remaining commands parked until the opened page is popped, and this loop
                        // stops here either way.
                        bool success = await navigateItem(itemDescription[0], popup, wvars, sCommandName == "OPENDETAIL");

                        if(success)
                        {
                            var toExecute = commands.Skip(c + 1);
                            if (toExecute.Count() > 0)
                            {
                                if(dataElement != null)
                                {
                                    waitToContinueCommandProcessing(toExecute, dataElement);
                                }
                                else
                                {
                                    Logger.Get?.WriteLine($"Command \"{sCommandName}\" cannot execute rest of commands, no data");
                                }
                            }
                        }

                        lastOneDone = false;

                        break;
                        
                    case "ALERT":
                        // Shows the parameter as an informational message and waits for OK before
                        // the next command.
                        await App.MainPageInstance.DisplayAlert(Language.Info, sCommandParam, Language.OK);
                        lastOneDone = true;
                        break;

                    case "CONFIRM":
                        // The user's answer decides whether the rest runs:
                        // "CONFIRM=Delete?;ACTION=del" runs del only after Yes, and No stops the
                        // loop.
                        lastOneDone = await App.MainPageInstance.DisplayAlert(Language.Question, sCommandParam, Language.Yes, Language.No);
                        break;

                    case "ACTION":
                        if (dataElement != null)
                        {
                            // ExecuteAction reports a server failure itself and returns normally,
                            // so the commands after ACTION still run in that case.
                            await ExecuteAction(sCommandParam, dataElement);
                            lastOneDone = true;
                        }
                        else
                        {
                            Logger.Get?.WriteLine($"Command \"{sCommandName}\" failed, no data");
                            lastOneDone = false;
                        }
                        break;

                    case "CLOSE":
                        {
                            // Pops only when a page lies beneath the current one, so CLOSE at the
                            // root changes nothing but still lets later commands run.
                            NavigationPage navPage = App.MainPageInstance.Detail as NavigationPage;

                            if(navPage?.Navigation.NavigationStack.Count > 1)
                            {
                                await Device.InvokeOnMainThreadAsync(async () => await navPage.PopAsync());
                            }
                            lastOneDone = true;
                        }
                        break;

                    // Copies edited form values from the current detail page into dataElement, so
                    // a following command such as ACTION sends the edited record.
                    case "SYNCFORM":
                        if (dataElement != null)
                        {
                            syncForm(dataElement);
                            lastOneDone = true;
                        }
                        else
                        {
                            Logger.Get?.WriteLine($"Command \"{sCommandName}\" failed, no data");
                            lastOneDone = false;
                        }
                        break;

                    // Returns to the nearest collection list or card page and has it reload the
                    // record's collection. A pop is animated only when the stack holds two pages,
                    // so only a pop down to the root page is shown.
                    case "UPDATE":
                    case "RELOAD":

                        if(dataElement != null)
                        {
                            var collectionID = dataElement.Collection.ID;

                            NavigationPage navPage = App.MainPageInstance.Detail as NavigationPage;
                            int count = 0;
                            if(navPage != null)
                            {
                                count = navPage.Navigation.NavigationStack.Count;
                                while (count > 1 && (!(navPage.CurrentPage is CollectionPage) && !(navPage.CurrentPage is CollectionCardPage))) // This is to allow showing main page when on internal page navigation
                                {
                                    await Device.InvokeOnMainThreadAsync(async () => await navPage.PopAsync(count <= 2));

                                    count = navPage.Navigation.NavigationStack.Count;
                                }

                                CollectionCardPage cardPage = null;
                                CollectionPage pg = null;

                                if(navPage.CurrentPage is CollectionCardPage)
                                {
                                    cardPage = navPage.CurrentPage as CollectionCardPage;
                                }

                                if(navPage.CurrentPage is CollectionPage)
                                {
                                    pg = navPage.CurrentPage as CollectionPage;
                                }

                                if(cardPage != null || pg != null)
                                {
                                    List<string> brandedVars = null;
                                    // The first comma part of the parameter is URL-decoded and
                                    // split on ';' into variables for the reload, like the vars
                                    // part of OPENDOC; an empty parameter reloads with none.
                                    if(!String.IsNullOrWhiteSpace(sCommandParam))
                                    {
                                        String[] reloadDescription = sCommandParam.Split(',');
                                        if (reloadDescription.Length != 0)
                                        {
                                            string wvarsPack = HttpUtility.UrlDecode(reloadDescription[0]);
                                            if (!String.IsNullOrWhiteSpace(wvarsPack))
                                            {
                                                brandedVars = wvarsPack.Split(';').ToList();
                                            }
                                        }
                                    }

                                    // The remaining commands are joined back into one string for
                                    // the page, e.g. "RELOAD;ALERT=Done" passes "ALERT=Done".
                                    var nextCmmds = commands.Skip(c + 1);
                                    string newCommand = null;
                                    if (nextCmmds.Count() > 0)
                                    {
                                        newCommand = String.Join(";",nextCmmds);
                                    }

                                    // A list page takes over the remaining commands and this
                                    // method returns at once; after a card page's SetItem the code
                                    // goes on to set lastOneDone to true.
                                    if(pg == null)
                                    {
                                        // Card
                                        cardPage.SetItem(collectionID, brandedVars, newCommand);
                                    }
                                    else
                                    {
                                        // Collection
                                        pg.SetItem(collectionID, brandedVars, newCommand);
                                        return; // the page runs the rest after its reload
                                    }
                                }
                            }
                            lastOneDone = true;
                        }
                        else
                        {
                            Logger.Get?.WriteLine($"Command \"{sCommandName}\" failed, no data");
                            lastOneDone = false;
                        }
                        break;

                    // Shows an unsupported-command error and leaves lastOneDone false, which stops
                    // the remaining commands.
                    case "OPENCARDIFONLYONE":
                        Tools.DisplayError($"Command '{sCommandName}' Not supported.");
                        break;

                    // The parameter is window,key,value: "default,code,42" opens, in the default
                    // window, the first row of the record's collection whose code field reads
                    // "42". Exactly three parts are needed.
                    case "OPENCARDBYVALUE":
                        if (dataElement != null)
                        {
                            String[] parts = sCommandParam.Split(',');
                            if (parts.Length == 3)
                            {
                                var element = dataElement.Collection.Data.Find(d => d.Find(e => e.Key == parts[1]).Value.ToString() == parts[2]);

                                if (element != null)
                                {
                                     // dataElement is replaced, so any commands after this one run
                                     // against the found row instead of the original record.
                                     dataElement = element;
                                    OpenDetailedWindow(parts[0], element);
                                    lastOneDone = true;
                                }
                                else
                                {
                                    lastOneDone = false;
                                    Tools.DisplayError($"Command '{sCommandName}': cannot find element with property '{parts[1]}' = '{parts[2]}'.");
                                }
                            }
                            else
                            {
                                lastOneDone = false;
                                Tools.DisplayError($"Command '{sCommandName}': invalid number of parameters.");
                            }
                        }
                        else
                        {
                            Logger.Get?.WriteLine($"Command \"{sCommandName}\" failed, no data");
                            lastOneDone = false;
                        }
                        break;

                    // Shown as unsupported; the loop stops here.
                    case "FULLSCREEN":
                    case "MAXIMIZE":
                        Tools.DisplayError($"Command '{sCommandName}' Not supported.");
                        lastOneDone = false;
                        break;

                    case "":
                        // Just a local command, do nothing
                        lastOneDone = true;
                        break;

                    // Opens the parameter through Tools.OpenInBrowser and stops the remaining
                    // commands.
                    case "OPENWINDOW":
                        Tools.OpenInBrowser(sCommandParam);
                        lastOneDone = false;
                        break;

                    // Any other name is taken as a record field holding a URL, opened as a web
                    // page item titled after the collection; for example command "help" with field
                    // help="/doc/help.html". If navigation succeeds, the remaining commands wait
                    // until that page is popped, and the loop stops here in every case.
                    default:
                            if (dataElement != null)
                            {
                            // The first field whose key equals the command name is used; when its
                            // text is null the full command text serves as the URL.
                            var cmdUrl = dataElement.Find(d => d.Key == sCommandName).Value.ToString();
                                if(cmdUrl == null)
                                {
                                    cmdUrl = sCommandFull;
                                }
                                var url = cmdUrl;
                                Item actItem = new Item()
                                {
                                    ID = "collectionWebpageOf" + dataElement.Collection.ID,
                                    Description = dataElement.Collection.Title,
                                    RURL = url,
                                    Type = ItemType.WebPage,
                                    IsLeaf = true
                                };
                                lastOneDone = await navigateItem(actItem);
                                if (lastOneDone)
                                {

                                    var toExecute = commands.Skip(c + 1);
                                    if (toExecute.Count() > 0)
                                    {
                                        waitToContinueCommandProcessing(toExecute, dataElement);
                                    }
                                }
                            }
                            else
                            {
                                Logger.Get?.WriteLine($"Navigating to url from \"{sCommandName}\" failed, no data");
                            }

                            lastOneDone = false;

                            break;
                }

                // A false lastOneDone, whether from a failure, a No answer or a handed-off
                // navigation, ends this call; later commands run only if they were handed off.
                if (lastOneDone)
                {
                    sCommandParam = null;
                    sCommandName = null;
                    continue;
                }
                else
                {
                    break;
                }
            } // for command loop

            return;
        }

        /// <summary>
        /// Parks the remaining commands until the user leaves the page just opened. It captures the
        /// navigation page's current page when called, so it relies on being called once the opened
        /// page is current, which the awaited navigateItem before it provides.
        /// </summary>
        private static void waitToContinueCommandProcessing(IEnumerable<string> aLingeringCommands, DataElement dataElement)
        {
            if (aLingeringCommands != null && (aLingeringCommands.Count() > 0))
            {
                var mainpage = App.MainPageInstance.Detail;
                NavigationPage navPage = mainpage as NavigationPage;
                if (navPage != null)
                {
                    // We wish for the current command to execute when the user returns back to the prev page
                    var restOfCommands = String.Join(";", aLingeringCommands);
                    var newPage = navPage.CurrentPage;
                    System.EventHandler<NavigationEventArgs> handler = null, ptrHandler = null;
                    // When that exact page is popped, both handlers are detached before
                    // ProcessCommand is re-entered, so the parked commands run once and with the
                    // same record.
                    handler = new EventHandler<NavigationEventArgs>((sender, arg) => {
                        var poppedPage = arg.Page;
                        if (newPage == poppedPage)
                        {
                            (sender as NavigationPage).Popped -= handler;
                            navPage.PoppedToRoot -= ptrHandler;
                            ProcessCommand(restOfCommands, dataElement);
                        }
                });
                    // Popping straight to the root drops the parked commands: both handlers are
                    // removed and nothing runs.
                    ptrHandler = new EventHandler<NavigationEventArgs>((sender, arg) => {
                        (sender as NavigationPage).Popped -= handler;
                        navPage.PoppedToRoot -= ptrHandler;
                    });
                    navPage.Popped += handler;
                    navPage.PoppedToRoot += ptrHandler;
                }
            }
        }

        /// <summary>
        /// Requests a collection by id with the fields mode=collection, collection_id,
        /// format=mixed, parameters and host_init=1, plus any queryPack pairs. The reply is wrapped
        /// in WTDataFeedResponse, and the text of the JSON child of its root is returned for
        /// callers such as GetJson. Returns null on failure after reporting it.
        /// </summary>
        public static async Task<string> ExecuteCollection(string sCCode, string paramsPackage, IEnumerable<KeyValuePair<string, string>> queryPack = null)
        {
            var httpClient = Connector.Client;
            var requestUri = Connector.BuildUri(servicePath);
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
            var formVariables = new List<KeyValuePair<string, string>>();
            formVariables.Add(new KeyValuePair<string, string>("mode", "collection"));
            formVariables.Add(new KeyValuePair<string, string>("collection_id", sCCode));
            formVariables.Add(new KeyValuePair<string, string>("format", "mixed"));
            formVariables.Add(new KeyValuePair<string, string>("parameters", paramsPackage));
            formVariables.Add(new KeyValuePair<string, string>("host_init", "1"));

            // Extra pairs follow the fixed fields; a pair whose name repeats a fixed field is sent
            // in addition to it, not instead of it.
            if(queryPack != null)
            {
                formVariables.AddRange(queryPack);
            }

            var formContent = new FormUrlEncodedContent(formVariables);

            request.Content = formContent;

            WTDataFeedResponse ret;
            try
            {
                // ConfigureAwait(false) lets the remainder run off the UI thread, which is why the
                // 401 handling below is marshalled to the main thread.
                var httpResponse = await httpClient.SendAsync(request).ConfigureAwait(continueOnCapturedContext: false);
                string data = httpResponse.IsSuccessStatusCode ? await httpResponse.Content.ReadAsStringAsync() : null;

                ret = new WTDataFeedResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase, httpResponse.IsSuccessStatusCode, data);

                // The session cookie is stored from every completed response, error statuses
                // included.
                SetSessionID(httpResponse);
            }
            catch (Exception)
            {
                // Network and other exceptions become status -1 with a generic message, which the
                // failure branch below displays.
                ret = new WTDataFeedResponse(-1, Language.Error1, false, null);
            }

            string retVal;

            if (ret.Success)
            {
                // A success status whose content lacks a JSON element also yields null, with no
                // error shown.
                retVal = ret.Content.Root.Element("JSON")?.Value;
            }
            else
            {
                // An authorization failure stores an error text for the settings screen and opens
                // that screen instead of showing a dialog.
                if (ret.Status == 401)
                {
                    Device.BeginInvokeOnMainThread(() =>{
                        Storage.Setting(SettingType.settings_error, "Ошибка авторизации. Неверный пароль");
                        App.MainPageInstance.NavigateFromMenuBlind("settings");
                    });
                }
                else
                {
                    Tools.DisplayError($"[{ret.Status}] {ret.StatusText}");
                }
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Downloads a resource into a DbResource and returns its bytes. Returns null when the URI
        /// cannot be built or when DownloadFile returns a non-null result, which this code treats
        /// as a failure; maxSize is forwarded to DownloadFile.
        /// </summary>
        public static async Task<byte[]> GetImageBA(string relativeUrl, int maxSize = 0)
        {
            var requestUri = Connector.BuildUri(relativeUrl);
            DbResource res = null;
            if(requestUri != null)
            {
                res = new DbResource();
                if(await Connector.DownloadFile(requestUri,res, maxSize:maxSize) != null)
                {
                    res = null;
                }
            }

            return res?.Data;
        }

        /// <summary>
        /// Same download as GetImageBA, but it returns a MemoryStream over the bytes. It yields
        /// null when the download fails or has no data, and also when maxSize is positive and the
        /// data exceeds it; a maxSize of 0 turns that check off.
        /// </summary>
        public static async Task<Stream> GetImageStream(string relativeUrl, int maxSize = 0)
        {
            var requestUri = Connector.BuildUri(relativeUrl);
            Stream retVal = null;
            if (requestUri != null)
            {
                DbResource resource = new DbResource();
                if (await Connector.DownloadFile(requestUri, resource, maxSize: maxSize) == null && resource.Data != null)
                {
                    if(maxSize > 0)
                    {
                        if (resource.Data?.Length > maxSize)
                        {
                            retVal = null;
                            return retVal;
                        }
                    }
                    retVal = new MemoryStream(resource.Data);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Used for images too large to keep in the cache: downloads again on a pool thread and
        /// sets the source on the main thread, with a factory that returns that same stream on each
        /// call.
        /// </summary>
        private static void stuffImageHard(Xamarin.Forms.Image img, string url)
        {
            Task.Run(async () =>
            {
                var res = await Connector.DownloadStream(Connector.BuildUri(url));
                var stream = res.Item2;
                if(stream != null)
                {
                    Device.BeginInvokeOnMainThread (() => img.Source = ImageSource.FromStream(() => { return stream; }));
                }
            });
        }

        /// <summary>
        /// Sets an image source through a cache keyed by URL. A URL missing from the cache has no
        /// download yet; a URL present with null has a download in flight, so the image joins the
        /// subscriber bag; a CacherData entry means the download has finished. Concurrent
        /// dictionaries let the UI thread and the download task use these maps at the same time.
        /// </summary>
        public static void StuffUpImage(Xamarin.Forms.Image img, string url, ImageCacher ImageCacher)
        {
            var imagesCache = ImageCacher?.ImagesCache;
            var imageSubscribers = ImageCacher?.ImagesSubscribers;

            // With no cacher the image loads directly: the stream factory blocks on
            // GetImageStream, capped at ImageMaxSize, each time Xamarin.Forms asks for a stream.
            if (imagesCache == null || imageSubscribers == null)
            {
                img.Source = ImageSource.FromStream(() => {
                    return GetImageStream(url, AppConstants.ImageMaxSize).ConfigureAwait(false).GetAwaiter().GetResult();
                });
                return;
            }

            if (imagesCache.ContainsKey(url))
            {
                var content = imagesCache[url];
                if(content == null)
                {
                    if(imageSubscribers.ContainsKey(url))
                    {
                        imageSubscribers[url].Add(img);
                    }
                    else
                    {
                        ConcurrentBag<Image> bag = new ConcurrentBag<Image>();
                        imageSubscribers[url] = bag;
                        bag.Add(img);
                    }
                }
                else
                {
                    // A failed entry neither sets a source nor retries, so the image is left
                    // without one.
                    if (!content.Failed)
                    {
                        // Applicable entries hold the bytes, and each factory call gets a new
                        // MemoryStream over them; non-applicable entries are images between
                        // ImageMaxSize and BigImageMaxSize, whose bytes are not kept, so each such
                        // image downloads again.
                        if (content.Applicable)
                        {
                            img.Source = ImageSource.FromStream(() => { return new MemoryStream(content.Data); });
                        }
                        else
                        {
                            stuffImageHard(img, url);
                        }
                        return;
                    }
                }
            }
            else
            {
                // The null placeholder marks the download as in flight, so other images for this
                // URL subscribe instead of starting their own downloads.
                imagesCache.TryAdd(url, null);
                if (imageSubscribers.ContainsKey(url))
                {
                    imageSubscribers[url].Add(img);
                }
                else
                {
                    ConcurrentBag<Image> bag = new ConcurrentBag<Image>();
                    imageSubscribers[url] = bag;
                    bag.Add(img);
                }

                // One download per URL: the result is sorted by content length into failed, too
                // big to cache, or cacheable, written to the cache, and pushed to every image that
                // subscribed in the meantime.
                Task.Run(async () =>
                {
                    var res = await Connector.DownloadStream(Connector.BuildUri(url));
                    // A missing result gives length -1; the null stream check below then marks the
                    // URL failed.
                    var contentLength = res != null ? res.Item1 : -1;
                    using (var stream = res?.Item2)
                    {
                        CacherData c = new CacherData();
                        // With limits of 100 KB and 1 MB, a 2 MB image fails, a 500 KB image is
                        // shown but not cached, and a 50 KB image is cached. Images subscribed to
                        // a failed URL are dropped and never get a source.
                        if(stream == null || contentLength > AppConstants.BigImageMaxSize)
                        {
                            c.Failed = true;
                            imagesCache[url] = c;
                            imageSubscribers.TryRemove(url, out _);
                        }
                        else if(contentLength > AppConstants.ImageMaxSize)
                        {
                            c.Applicable = false;
                            imagesCache[url] = c;
                            // TryRemove hands the bag to a single caller, so subscribers are
                            // served once; images arriving after removal find the finished entry
                            // instead.
                            if(imageSubscribers.TryRemove(url, out var bag))
                            {
                                // The body is copied into memory once, then on the main thread
                                // each subscriber gets its own rewound copy, because one stream
                                // cannot serve several image sources.
                                MemoryStream bigStream = new MemoryStream();
                                stream.CopyTo(bigStream);
                                Device.BeginInvokeOnMainThread(() => {
                                    try
                                    {
                                        while (bag.TryTake(out var subscriber))
                                        {
                                            MemoryStream newStream = new MemoryStream();
                                            bigStream.Position = 0;
                                            bigStream.CopyTo(newStream);
                                            newStream.Flush();
                                            newStream.Position = 0;
                                            subscriber.Source = ImageSource.FromStream(() => { return newStream; });
                                        }
                                    }
                                    finally
                                    {
                                        // bigStream is disposed once every copy is made; the
                                        // per-subscriber copies stay open for their image sources.
                                        bigStream.Dispose();
                                    }
                                });
                            }
                        }
                        else
                        {
                            c.Applicable = true;
                            using (MemoryStream bigStream = new MemoryStream())
                            {
                                stream.CopyTo(bigStream);
                                // The bytes go into the cache before subscribers are served, so a
                                // later StuffUpImage call for this URL takes the Applicable path.
                                c.Data = bigStream.ToArray();
                            }
                            imagesCache[url] = c;
                            if (imageSubscribers.TryRemove(url, out var bag))
                            {
                                try
                                {
                                    var src = c.Data;
                                    Device.BeginInvokeOnMainThread(() => {
                                        while (bag.TryTake(out var subscriber))
                                        {
                                            var source = src; // Copy to peel off
                                            // Each factory call creates a new MemoryStream over
                                            // the shared array, so the source can be reloaded any
                                            // number of times.
                                            subscriber.Source = ImageSource.FromStream(() => { return new MemoryStream(source); });
                                        }
                                    });
                                }
                                catch { }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Builds a Collection from text shaped like {"columns":[...],"data":[...]}. Returns null
        /// on success with outCollection set, or a message naming the failed step, such as "JSON
        /// parse error: Step [reading column #2 property 'data'], ..." when the third column lacks
        /// data. jsonDoc hands the parsed document to the caller and remains set when a later step
        /// fails.
        /// </summary>
        public static string ParseCollectionJSON(string id, string json, bool offline, out Collection outCollection, out JsonDocument jsonDoc)
        {
            // step and step2 are set before each read that can throw, so the catch block can say
            // where parsing stopped; step2 is cleared between phases so a stale property name is
            // not reported.
            String step = null, step2 = null;
            jsonDoc = null;

            try
            {
                step = "parsing";
                jsonDoc = JsonDocument.Parse(json);

                step = "getting property: data";
                JsonElement root = jsonDoc.RootElement;
                JsonElement jsonCollectionData = root.GetProperty("data");
                step = "getting property: columns";
                root = jsonDoc.RootElement;

                JsonElement jsonCollectionColumns = root.GetProperty("columns");
                step = "reading columns";

                Collection C = new Collection(id, offline);

                int c = 0;
                // Columns are read in array order; the counter advances for skipped columns too,
                // so messages give the position in the JSON array.
                foreach (JsonElement jsonColumn in jsonCollectionColumns.EnumerateArray())
                {
                    step = $"reading column #{c}";
                    String dataName;
                    step2 = " property 'data'";
                    JsonElement dataProperty = jsonColumn.GetProperty("data");
                    {
                        dataName = dataProperty.GetString();
                    }

                    // Columns with an empty data name are skipped entirely; rows may still carry
                    // such a key, but no column describes it.
                    if (!String.IsNullOrEmpty(dataName))
                    {
                        Collection.CollectionColumn cCol = new Collection.CollectionColumn();

                        cCol.Id = dataName;
                        step2 = " properties 'title', 'type','width' and 'editable'";
                        ShapeColumnDestiny(cCol, jsonColumn);

                        step2 = " property 'listview'";
                        JsonElement prop;

                        // Residence lists the views a column appears in: listview true adds
                        // "@listview", detailview true adds "default", a detailview string adds
                        // each piece split on ',' and '@', and any other detailview kind adds
                        // "@undefined". Example: listview true and detailview "main, @extra" give
                        // ["@listview","main","extra"]; with neither property Residence stays
                        // unset.
                        List<string> Res = null;

                        if (jsonColumn.TryGetProperty("listview", out prop))
                        {
                            if(prop.ValueKind == JsonValueKind.True)
                            {
                                Res = new List<string>();
                                Res.Add("@listview");
                            }
                        }
                        if (jsonColumn.TryGetProperty("detailview", out prop))
                        {
                            if (prop.ValueKind == JsonValueKind.True)
                            {
                                if(Res == null)
                                {
                                    Res = new List<string>();
                                }
                                Res.Add("default");
                            }
                            else if (prop.ValueKind == JsonValueKind.String)  // string values are delimited by comma
                            {
                                foreach (var part in prop.GetString().Trim().Split(new char[] { ',', '@' }))
                                {
                                    var entry = part.Trim();
                                    // Splitting "main, @extra" leaves a piece of only spaces
                                    // between ',' and '@'; trimming empties it, and it is skipped
                                    // here.
                                    if (entry.Length > 0)
                                    {
                                        if (Res == null)
                                        {
                                            Res = new List<string>();
                                        }
                                        Res.Add(entry);
                                    }
                                }
                            }
                            else 
                            {
                                if (Res == null)
                                {
                                    Res = new List<string>();
                                }
                                Res.Add("@undefined");
                            }
                        }
                        if(Res != null)
                        {
                            cCol.Residence = Res.ToArray();
                        }
                        C.Columns.Add(cCol);
                    }
                    c++;
                }

                step2 = null;
                step = "reading data";
                c = 0;
                // Each row must be a JSON object; its properties become fields in JSON order, each
                // converted by JsonPropertyToBrandedValue, and a row that is not an object fails
                // the whole parse at this step.
                foreach (JsonElement jsonRow in jsonCollectionData.EnumerateArray())
                {
                    {
                        step = $"reading data row {c}";

                        DataElement recCollection = new DataElement(C);
                        int k = 0;
                        foreach (JsonProperty item in jsonRow.EnumerateObject())
                        {
                            step2 = " property '" + item.Name + "'";
                            recCollection.Add(new KeyValuePair<String, BrandedValue>(item.Name, JsonPropertyToBrandedValue(item.Value)));
                            k++;
                        }

                        C.Data.Add(recCollection);
                    }
                    c++;
                }
                step2 = null;
                outCollection = C;
                return null;
            }
            catch(Exception e)
            {
                outCollection = null;
                return ("JSON parse error: Step [" + step + step2 + "], " + e.Message);
            }
        }
   
        /// <summary>
        /// Fills a column from its JSON description: type, title, class, width, tab, editable flag
        /// and alignment. A missing, non-string or unknown type becomes String. ConjureViewByColumn
        /// also calls it for the cells of List columns, where each cell object describes itself.
        /// </summary>
        public static void ShapeColumnDestiny(Collection.CollectionColumn cCol, JsonElement jsonColumn)
        {
            JsonElement prop;

            if (jsonColumn.TryGetProperty("type", out prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    String typeName = prop.GetString();

                    switch (typeName)
                    {
                        case "integer":
                            cCol.Type = Collection.CollectionType.Int;
                            break;

                        case "real":
                            cCol.Type = Collection.CollectionType.Float;
                            break;

                        case "image":
                            cCol.Type = Collection.CollectionType.Image;
                            break;

                        case "checkbox":
                            cCol.Type = Collection.CollectionType.Boolean;
                            break;

                        case "date":
                            cCol.Type = Collection.CollectionType.Date;
                            break;

                        // combobox and combo become Select and multi becomes Multi. Entries are
                        // (value, title) pairs taken from objects with a string value, and a
                        // missing or non-string title gives null: {"value":"1","title":"One"} adds
                        // ("1","One"), {"value":"2"} adds ("2", null).
                        case "combobox":
                        case "combo":
                        case "multi":
                            cCol.Type = (typeName == "multi" ? Collection.CollectionType.Multi : Collection.CollectionType.Select);
                            if (jsonColumn.TryGetProperty("entries", out prop))
                            {
                                if(prop.ValueKind == JsonValueKind.Array)
                                {
                                    cCol.Entries = new List<KeyValuePair<string, string>>();
                                    foreach (var item in prop.EnumerateArray())
                                    {
                                        if (item.ValueKind == JsonValueKind.Object)
                                        {
                                            if (item.TryGetProperty("value", out JsonElement prp))
                                            {
                                                if (prp.ValueKind == JsonValueKind.String)
                                                {
                                                    string value = prp.GetString();
                                                    string name;
                                                    if (item.TryGetProperty("title", out prp))
                                                    {
                                                        if (prp.ValueKind == JsonValueKind.String)
                                                        {
                                                            name = prp.GetString();
                                                        }
                                                        else
                                                        {
                                                            name = null;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        name = null;
                                                    }
                                                    cCol.Entries.Add(new KeyValuePair<string, string>(value, name));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        // A button's Command is the url field as given, or an @OPENCARD command
                        // built from window, or the default window when neither exists;
                        // ConjureViewByColumn runs commands starting with '@' directly and treats
                        // any other as the name of a record field.
                        case "button":
                            cCol.Type = Collection.CollectionType.Button;
                            if (jsonColumn.TryGetProperty("url", out prop) && prop.ValueKind == JsonValueKind.String)
                            {
                                cCol.Command = prop.GetString();
                            }
                            else if (jsonColumn.TryGetProperty("window", out prop) && prop.ValueKind == JsonValueKind.String)
                            {
                                cCol.Command = "@OPENCARD=" + prop.GetString();
                            }
                            else
                            {
                                cCol.Command = "@OPENCARD=default";
                            }
                            break;
                        case "list":
                            cCol.Type = Collection.CollectionType.List;
                            break;

                        case "html":
                            cCol.Type = Collection.CollectionType.HTML;
                            break;

                        default:
                            cCol.Type = Collection.CollectionType.String;
                            break;
                    }
                }
                else
                {
                    cCol.Type = Collection.CollectionType.String;
                }
            }
            else
            {
                cCol.Type = Collection.CollectionType.String;
            }

            if (jsonColumn.TryGetProperty("title", out prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    cCol.Title = prop.GetString();
                }
            }
            if (jsonColumn.TryGetProperty("class", out prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    String sClass = prop.GetString();
                    // Only classes made of letters, digits, '_' and '-' are accepted, as the value
                    // becomes a style class name; an empty string also passes this test, and
                    // ConjureViewByColumn then ignores it.
                    if (sClass.All(c => Char.IsLetterOrDigit(c) || c == '_'|| c == '-'))
                    {
                        cCol.Class = sClass;
                    }
                }
            }
            if (jsonColumn.TryGetProperty("width", out prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    // Width stays text such as "25%" or "120"; List columns turn a trailing % into
                    // a star share and a plain number into an absolute width. Numeric widths are
                    // formatted with the current culture.
                    cCol.Width = prop.GetString()?.Trim();
                }
                else if (prop.ValueKind == JsonValueKind.Number)
                {
                    cCol.Width = prop.GetDouble().ToString();
                }
            }
            if (jsonColumn.TryGetProperty("tab", out prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    cCol.TabId = prop.GetString();
                }
            }

            // Only a literal JSON true makes a column editable; a string such as "true" does not.
            cCol.Editable = (jsonColumn.TryGetProperty("editable", out prop) ? prop.ValueKind == JsonValueKind.True : false);
            if (jsonColumn.TryGetProperty("align", out prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    String sAlign = prop.GetString();
                    // Alignment names other than start, center and end leave Alignment as it was.
                    switch (sAlign)
                    {
                        case "start":
                            cCol.Alignment = LayoutAlignment.Start;
                            break;
                        case "center":
                            cCol.Alignment = LayoutAlignment.Center;
                            break;
                        case "end":
                            cCol.Alignment = LayoutAlignment.End;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the control for one cell from the column type and the value. Button click
        /// handlers get a matching removal queued in maidCrew, and editable controls are added to
        /// editorsCache under the column id as weak references, which do not keep them alive. deep
        /// marks a cell nested inside a List column.
        /// </summary>
        public static View ConjureViewByColumn(Collection.CollectionColumn column, BrandedValue brandedValue, List<KeyValuePair<string, WeakReference<View>>> editorsCache, DataElement dataElem, List<Action> maidCrew, bool deep = false)
        {
            string value = brandedValue.Value;
            View view;
            List<string> classes = new List<string>() { "GridElement" };
            if (!String.IsNullOrEmpty(column.Class))
            {
                classes.Add(column.Class);
            }

            switch (column.Type)
            {
                case Collection.CollectionType.Button:
                    Button button = new Button();
                    if (String.IsNullOrEmpty(value))
                    {
                        value = ">";
                    }
                    button.Text = value;

                    string sCommand;
                    // The command is used as written when it starts with '@', when there is none,
                    // or inside a nested list; otherwise it names a record field that holds the
                    // command. Example: "@OPENCARD=default" runs as is, while "link" runs whatever
                    // text the record's link field holds.
                    if (column.Command == null || deep || column.Command.StartsWith("@"))
                    {
                        sCommand = column.Command;
                    }
                    else
                    {
                        sCommand = dataElem.GetValue(column.Command);
                    }

                    if (sCommand != null)
                    {
                        EventHandler ev = (sender, arg) =>
                        {
                            CollectionTools.ProcessCommand(sCommand, dataElem);
                        };
                        button.Clicked += ev;

                        // The cleanup action detaches the handler, so whoever runs maidCrew
                        // releases the button's hold on the record and the command.
                        maidCrew.Add(() => {
                            button.Clicked -= ev;
                        });
                    }
                    view = button;
                    view.StyleClass = classes; 
                    break;

                case Collection.CollectionType.Image:
                    view = new Image()
                    {
                        Source = ImageSource.FromStream(() => {
                            // The factory blocks on the download each time the image asks for a
                            // stream, and rejects data larger than BigImageMaxSize.
                            return GetImageStream(value, AppConstants.BigImageMaxSize).ConfigureAwait(false).GetAwaiter().GetResult();
                        })
                    };
                    view.StyleClass = classes; 
                    break;

                case Collection.CollectionType.Boolean:
                    if (column.Editable)
                    {
                        CheckBox check = new CheckBox();
                        // Checkbox values arrive as "True" or "False" from
                        // JsonPropertyToBrandedValue; any other text counts as unchecked, and
                        // read-only cells show + or -.
                        check.IsChecked = (value == "True");
                        editorsCache.Add(new KeyValuePair<string, WeakReference<View>>(column.Id, new WeakReference<View>(check)));
                        view = check;
                    }
                    else
                    {
                        view = new Label() { Text = value == "True" ? "+" : "-" };
                    }
                    classes.Add("Text");
                    view.StyleClass = classes; 
                    break;

                case Collection.CollectionType.Date:
                    if (column.Editable)
                    {
                        DatePicker dp = new DatePicker();
                        // An unparsable date leaves dt at its default, DateTime.MinValue, and that
                        // value is assigned to the picker.
                        DateTime.TryParse(value, out DateTime dt);
                        dp.Date = dt;
                        view = dp;
                        editorsCache.Add(new KeyValuePair<string, WeakReference<View>>(column.Id, new WeakReference<View>(dp)));  // Element to update column value before send to server
                        classes.Add("Text");
                        classes.Add("PrimaryColor");
                        view.StyleClass = classes;
                    }
                    else
                    {
                        view = new Label() { Text = value };
                        classes.Add("Text");
                        view.StyleClass = classes;
                    }
                    break;
                
                case Collection.CollectionType.Select:
                    {
                        Picker p;
                        if (column.Editable)
                        {
                            p = new Picker();
                            p.ItemsSource = column.Entries;
                            p.ItemDisplayBinding = new Binding("Value"); 
                            if (column.Entries != null) {
                                // Selection matches on the entry value; a value not among the
                                // entries gives index -1, meaning nothing is selected. The picker
                                // shows each entry's title through the Value binding.
                                p.SelectedIndex = column.Entries.FindIndex(e => e.Key == value);
                            }
                            editorsCache.Add(new KeyValuePair<string, WeakReference<View>>(column.Id, new WeakReference<View>(p)));  // Element to update column value before send to server
                            view = p;
                            classes.Add("Text");
                            classes.Add("PrimaryColor");
                            view.StyleClass = classes;
                        }
                        else
                        {
                            // A value with no matching entry finds a default pair, so the label
                            // text is null.
                            var label = column.Entries?.Find(e => e.Key == value).Value;
                            view = new Label() { Text = label };
                            classes.Add("Text");
                            view.StyleClass = classes;
                        }
                    }
                    break;
                // A List cell expects raw JSON shaped as an array of rows of cell objects, e.g.
                // [[{"type":"checkbox","value":"True"},{"value":"x"}]]. A nested list or a value
                // not tagged as Array gets no grid: Editable is turned off on the column object
                // passed in, and control goes to the default branch, which shows a read-only
                // label.
                case Collection.CollectionType.List:
                    if (deep)
                        column.Editable = false;
                    else if (brandedValue.Type != typeof(Array))
                    {
                        column.Editable = false;
                        value = String.Format("*Invalid list data* expected 'Array<Array<Object>>', found '{0}'", brandedValue.Type);
                    }
                    else
                    {
                        // Each object cell becomes a column described by its own properties and is
                        // rendered recursively with deep set; its id joins the list column id and
                        // the row index, e.g. "items,0".
                        var grid = new Grid();

                        int colLen = 0;
                        int rowIdx = 0;
                        // Rows that are not arrays are skipped and take no row index; cells that
                        // are not objects become empty labels that still fill a column.
                        foreach (var jsonRow in JsonDocument.Parse(value).RootElement.EnumerateArray()) {
                            if (jsonRow.ValueKind == JsonValueKind.Array) {
                                var  colIdx = 0;
                                foreach (var jsonCell in jsonRow.EnumerateArray()) {
                                    Collection.CollectionColumn colCol = null;
                                    View colView;
                                    if (jsonCell.ValueKind == JsonValueKind.Object) {
                                        colCol = new Collection.CollectionColumn();
                                        colCol.Id = $"{column.Id},{rowIdx}";
                                        ShapeColumnDestiny(colCol, jsonCell);
                                        string colValue = null;
                                        if (jsonCell.TryGetProperty("value", out JsonElement val) && val.ValueKind == JsonValueKind.String)
                                            colValue = val.GetString();
                                        colView = ConjureViewByColumn(colCol, colValue, editorsCache, dataElem, maidCrew, deep: true);
                                    }
                                    else
                                        colView = new Label();
                                    // A column definition is added the first time any row reaches
                                    // that column index, with its width from the cell that reached
                                    // it: "25%" becomes a star share of 0.25, "120" an absolute
                                    // 120, and anything else keeps the default definition.
                                    if (colIdx > colLen - 1) {
                                        colLen++;
                                        var colDef = new ColumnDefinition();
                                        if (colCol?.Width != null)
                                            if (colCol.Width.EndsWith("%") && double.TryParse(colCol.Width.Substring(0, colCol.Width.Length - 1), out var colWidth))
                                                colDef.Width = new GridLength(colWidth / 100.0, GridUnitType.Star);
                                            else if (double.TryParse(colCol.Width, out colWidth))
                                                colDef.Width = colWidth;
                                        grid.ColumnDefinitions.Add(colDef);
                                    }
                                    grid.Children.Add(colView, colIdx, rowIdx);
                                    colIdx++;
                                }
                                grid.RowDefinitions.Add(new RowDefinition());
                                rowIdx++;
                            }
                        }

                        grid.StyleClass = classes;
                        // The grid returns here because it receives its style classes directly
                        // rather than through the shared path at the end.
                        return grid;

                    }
                    goto default;
                // HTML content goes into a web view with Autoheight enabled; no style classes are
                // applied to it.
                case Collection.CollectionType.HTML:
                    {
                        view = new PriteTro.Controls.OBRELINWebView
                        {
                            Source = new HtmlWebViewSource { Html = value },
                            Autoheight = true
                        };
                    }
                    break;
                // Strings, numbers and any type without its own branch become an Entry when
                // editable, otherwise a Label with the raw text.
                default:
                    if (column.Editable)
                    {
                        Entry entry = new Entry();
                        entry.Text = value;
                        entry.HorizontalOptions = LayoutOptions.FillAndExpand;
                        editorsCache.Add(new KeyValuePair<string, WeakReference<View>>(column.Id, new WeakReference<View>(entry)));  // Element to update column value before send to server
                        view = entry;
                        classes.Add("Text");
                        classes.Add("PrimaryColor");
                        view.StyleClass = classes;
                    }
                    else
                    {
                        view = new Label() { Text = value };
                        classes.Add("Text");
                        view.StyleClass = classes;
                    }
                    break;
            }

            return view;
        }

        /// <summary>
        /// Reads the Set-Cookie header and stores the value of any cookie whose first name=value
        /// pair is named SessionID. Example: "SessionID=abc123; path=/" stores "abc123"; other
        /// cookies and entries without '=' are ignored.
        /// </summary>
        public static void SetSessionID(HttpResponseMessage httpResponse)
        {
            //need to save session id so login won't be needed for every request

            KeyValuePair<string, IEnumerable<string>> cookieHeader = httpResponse.Headers.SingleOrDefault(header => header.Key == "Set-Cookie");
            if (cookieHeader.Value == null)
            {
                return;
            }
            foreach (string value in cookieHeader.Value)
            {
                string[] kvPairs = value.Split(';');

                if (kvPairs.Length == 0)
                {
                    continue;
                }

                if(kvPairs[0].IndexOf('=') == -1)
                {
                    continue;
                }

                string[] kvPair = kvPairs[0].Split('=');

                if(kvPair.Length < 2)
                {
                    continue;
                }

                if(kvPair[0] != "SessionID")
                {
                    continue;
                }

                Storage.Setting(SettingType.wtsession, kvPair[1]);
            }
            return;
        }
        #endregion
        /// <summary>
        /// Fetches a collection and returns its data array, or only its first row when returnOne is
        /// true. A null or empty reply is treated as {"data":[]}; an empty or missing array returns
        /// a default JsonElement whose ValueKind is Undefined, which callers can test for.
        /// </summary>
        public static async Task<JsonElement> GetJson(string itemID, string parameters, bool returnOne = true)
        {
            var res = await ExecuteCollection(itemID, parameters).ConfigureAwait(false);
            JsonElement json;
            JsonDocument.Parse(String.IsNullOrEmpty(res)?"{\"data\":[]}": res).RootElement.TryGetProperty("data", out json);
            if (json.ValueKind == JsonValueKind.Array )
            {
                if (json.GetArrayLength() > 0)
                {
                    if (returnOne)
                    {
                        return json[0];
                    }
                    else
                    {
                        return json;
                    }
                }
            }
            return new JsonElement();
        }

        #region ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ NAVIGATING

        /// <summary>
        /// Posts a server action and reports any failure. The code may carry parameters after '?':
        /// "save?mode=2" sends code save with aux_p mode=2. The current detail page's form values
        /// and the record, serialized with its types, are sent as JSON, and the throbber shows
        /// while the request runs. Only the response status is acted on.
        /// </summary>
        public static async Task ExecuteAction(string sActionCode, DataElement dataElem)
        {
            if(sActionCode == null)
            {
                return;
            }

            int separator = sActionCode.IndexOf("?");
            string sActionParams = String.Empty;

            // A '?' at position 0 is not treated as a separator, so "?x" is sent whole as the code
            // with empty parameters.
            if(separator > 0)
            {
                sActionParams = sActionCode.Substring(separator + 1);
                sActionCode = sActionCode.Substring(0, separator);
            }

            var httpClient = Connector.Client;
            var requestUri = Connector.BuildUri(servicePath);
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
            var formVariables = new List<KeyValuePair<string, string>>();
            formVariables.Add(new KeyValuePair<string, string>("mode", "action"));

            formVariables.Add(new KeyValuePair<string, string>("code", sActionCode));
            formVariables.Add(new KeyValuePair<string, string>("aux_p", sActionParams));
            // fields_json carries null when the current page is not a detail page.
            formVariables.Add(new KeyValuePair<string, string>("fields_json", grabCurrentPageFormData()));
            formVariables.Add(new KeyValuePair<string, string>("data_json", JSONizeDataElement(dataElem)));

            var formContent = new FormUrlEncodedContent(formVariables);

            request.Content = formContent;

            MainPage.DoThrobber(true);

            WTDataFeedResponse ret;
            try
            {
                var httpResponse = await httpClient.SendAsync(request).ConfigureAwait(continueOnCapturedContext: false);
                string data = httpResponse.IsSuccessStatusCode ? await httpResponse.Content.ReadAsStringAsync() : null;

                ret = new WTDataFeedResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase, httpResponse.IsSuccessStatusCode, data);
            }
            catch (Exception)
            {
                ret = new WTDataFeedResponse(-1, Language.Error1, false, null);
            }

            // The throbber is hidden after both a completed request and a caught exception, before
            // any error is shown.
            MainPage.DoThrobber(false);

            if (!ret.Success)
            {
                Tools.DisplayError($"[{ret.Status}] {ret.StatusText}");
            }
        }

        /// <summary>
        /// Runs a server action and returns its result as a dictionary. The result element holds
        /// "key=value" pairs split by ';': "id=5;msg=ok" yields {id:5, msg:ok, status:1}. Pairs
        /// without '=' or starting with it are dropped, a later duplicate overwrites an earlier
        /// one, and status is "0" when the request fails or the reply has no result element.
        /// </summary>
        public static async Task<Dictionary<string,string>> ExecuteActionResult(string sActionCode, DataElement dataElem)
        {
            Dictionary<string, string> dResult = new Dictionary<string, string>();
            var httpClient = Connector.Client;
            var requestUri = Connector.BuildUri(servicePath);
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
            var formVariables = new List<KeyValuePair<string, string>>();
            formVariables.Add(new KeyValuePair<string, string>("mode", "action"));

            formVariables.Add(new KeyValuePair<string, string>("code", sActionCode));

            var formContent = new FormUrlEncodedContent(formVariables);

            request.Content = formContent;

            WTDataFeedResponse ret;
            try
            {
                var httpResponse = await httpClient.SendAsync(request).ConfigureAwait(continueOnCapturedContext: false);
                string data = httpResponse.IsSuccessStatusCode ? await httpResponse.Content.ReadAsStringAsync() : null;

                ret = new WTDataFeedResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase, httpResponse.IsSuccessStatusCode, data);

                if (ret.Success)
                {
                    string result = ret.Content.Root.Element("result").Value;

                    result.Split(';').Select(v => { int eq = v.IndexOf("=");
                                                    if (eq > 0)
                                                    {
                                                        return new string[] { v.Substring(0, eq), v.Substring(eq + 1) };
                                                    }
                                                    // An empty pair marks an entry to drop; the Where
                                                    // filter removes it by its null key.
                                                    return new string[2];
                                                }).Where(v => v[0] != null).ForEach(a => dResult[a[0]] = a[1]);
                }
            }
            catch (Exception)
            {
                ret = new WTDataFeedResponse(-1, Language.Error1, false, null);
            }

            dResult["status"] = ret.Success ? "1" : "0";

            return dResult;
        }

        /// <summary>
        /// Converts a JSON element into plain objects, recursively: strings, bools, doubles,
        /// List&lt;object&gt; for arrays and Dictionary&lt;string, object&gt; for objects; null,
        /// undefined and out-of-range numbers become null. syncForm uses it to edit the stored JSON
        /// of a List field.
        /// </summary>
        private static object BAD_EXPERIMENTAL_DynamicJsonDeserializer(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();

                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.ValueKind == JsonValueKind.True;

                case JsonValueKind.Number:
                    if (element.TryGetDouble(out var ddl))
                    {
                        return ddl;
                    }
                    return null;

                case JsonValueKind.Array:
                    var ary = new List<object>();
                    foreach (var je in element.EnumerateArray())
                    {
                        ary.Add(BAD_EXPERIMENTAL_DynamicJsonDeserializer(je));
                    }
                    return ary;

                case JsonValueKind.Object:
                    var obj = new Dictionary<string, object>();
                    foreach (JsonProperty jp in element.EnumerateObject())
                    {
                        obj.Add(jp.Name, BAD_EXPERIMENTAL_DynamicJsonDeserializer(jp.Value));
                    }
                    return obj;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Parse failures are swallowed and return null, which syncForm then treats as having no
        /// list to merge.
        /// </summary>
        private static object BAD_EXPERIMENTAL_DynamicJsonDeserializer(string jsonString)
        {
            try
            {
                return BAD_EXPERIMENTAL_DynamicJsonDeserializer(JsonDocument.Parse(jsonString).RootElement);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Serializes the form state when the current page is a CollectionDetailPage, leaving
        /// non-ASCII characters unescaped; any other page yields null.
        /// </summary>
        private static string grabCurrentPageFormData()
        {
            if((App.MainPageInstance.Detail as NavigationPage).CurrentPage is CollectionDetailPage cdp)
            {
                return JsonSerializer.Serialize<Dictionary<string, object>>(cdp.ShowWhatYouGot(), 
                    options: new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            }
            return null;
        }

        /// <summary>
        /// Serializes the record as one JSON object of its fields through
        /// DictionaryOfBrandedWriter. ToDictionary throws on a repeated field name, so each key may
        /// appear only once in the record.
        /// </summary>
        private static string JSONizeDataElement(DataElement dataElem)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new DictionaryOfBrandedWriter());
            options.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            return JsonSerializer.Serialize<Dictionary<string, BrandedValue>>(dataElem.ToDictionary(k => k.Key, k => k.Value), options: options);
        }

        /// <summary>
        /// Opens the detail page for a window id. An existing page with that id in the stack is
        /// moved to the top and keeps its own data rather than dataElem; if it is already on top
        /// nothing happens. Otherwise a new page for the record is pushed.
        /// </summary>
        private static void OpenDetailedWindow(string id, DataElement dataElem)
        {
            NavigationPage navPage = (NavigationPage)App.MainPageInstance.Detail;

            Page pageToOpen = navPage.Navigation.NavigationStack.FirstOrDefault(p => p is CollectionDetailPage && (p as CollectionDetailPage).ID == id);

            if (pageToOpen != null)
            {
                if (navPage.CurrentPage != pageToOpen)
                {
                    navPage.Navigation.RemovePage(pageToOpen);
                    navigatePush(navPage, pageToOpen.NavigationSpecifics());
                }
                return;
            }

            Page pageToNavigate = new CollectionDetailPage(id, dataElem).NavigationSpecifics();

            navigatePush(navPage, pageToNavigate);
        }

        /// <summary>
        /// The push is queued on the main thread and not awaited, so callers return before the page
        /// appears.
        /// </summary>
        private static void navigatePush(NavigationPage navPage, Page page)
        {
            Device.BeginInvokeOnMainThread(async () => await navPage.PushAsync(page));
        }

        /// <summary>
        /// Both overloads run NavigateToItem on the main thread and return whether navigation
        /// succeeded, which ProcessCommand uses to decide whether to park the remaining commands.
        /// </summary>
        private static async Task<bool> navigateItem(Item item, bool popup = false, List<string> wvars = null, bool detail = false)
        {
            return await Device.InvokeOnMainThreadAsync<bool>(async () => await App.MainPageInstance.NavigateToItem(item, popup, wvars, detail));
        }

        private static async Task<bool> navigateItem(string item, bool popup = false, List<string> wvars = null, bool detail = false)
        {
            return await Device.InvokeOnMainThreadAsync<bool>(async () => await App.MainPageInstance.NavigateToItem(item, popup, wvars, detail));
        }

        /// <summary>
        /// Copies the current detail page's form values back into the record while keeping each
        /// field's Type. Fields the record lacks a type for, or holds as objects, are skipped;
        /// other scalar fields are compared as text and replaced when different.
        /// </summary>
        private static void syncForm(DataElement dataElem)
        {
            NavigationPage navPage = App.MainPageInstance.Detail as NavigationPage;

            if (navPage.CurrentPage is CollectionDetailPage cdp)
            {
                var formState = cdp.ShowWhatYouGot();
                string change = null;
                foreach(var kvp in formState)
                {
                    bool change_pending = false;

                    BrandedValue curType = dataElem.GetBrandedValue(kvp.Key); 

                    if(curType.Type != null)
                    {
                        // For a List field the stored JSON is rebuilt, with each cell's value
                        // replaced by the form value at the same row and column; positions present
                        // on one side only are left alone. Example: stored
                        // [[{"value":"a"},{"value":"b"}]] with form [["a","c"]] becomes
                        // [[{"value":"a"},{"value":"c"}]].
                        if(curType.Type == typeof(Array))
                        {
                            if (BAD_EXPERIMENTAL_DynamicJsonDeserializer(dataElem.GetValue(kvp.Key)) is List<object> dataElemList
                                && kvp.Value is List<List<object>> formStateList)
                            {
                                for (int row = formStateList.Count - 1; row >= 0; row--)
                                {
                                    if (row < dataElemList.Count)
                                    {
                                        if (dataElemList[row] is List<object> dataElemRow
                                            && formStateList[row] is List<object> formStateRow)
                                        {
                                            for (int col = formStateRow.Count - 1; col >= 0; col--)
                                            {
                                                if (col < dataElemRow.Count)
                                                {
                                                    if (dataElemRow[col] is Dictionary<string, object> dataElemCell)
                                                    {
                                                        dataElemCell["value"] = formStateRow[col];
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                change = JsonSerializer.Serialize<List<object>>(dataElemList,
                                          options: new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                                // The comparison is textual against the stored raw JSON, so a
                                // difference in formatting alone also counts as a change.
                                if (change != curType.Value)
                                    change_pending = true;
                            }
                        }
                        else if(curType.Type == typeof(Object))
                        {
                            // Map objects are not synced back
                            continue;
                        }
                        else
                        {
                            change = kvp.Value?.ToString();

                            if (change != curType.Value)
                            {
                                change_pending = true;
                            }
                        }
                    }

                    if (change_pending)
                    {
                        // The field is replaced at its existing position, so field order is
                        // preserved and later serialization sees the new typed value.
                        dataElem[dataElem.FindIndex(k => k.Key == kvp.Key)] = new KeyValuePair<string, BrandedValue>(kvp.Key, new BrandedValue(change, curType.Type));
                    }
                }
            }
            return;
        }
        #endregion
    }
}
