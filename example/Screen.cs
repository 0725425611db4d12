// The host's screen: the page on top and its visible elements as text, and the lookup of the element a command names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace PriteTro.Example
{
    /// <summary>
    /// Static helpers that read Application.Current afresh on every call, so each result reflects
    /// whatever page is on top at that moment. The only state kept between calls is the two event
    /// counters and the stream-image cache.
    /// </summary>
    public static class Screen
    {
        /// <summary>
        /// One entry of the screen list: a walked element, a toolbar item or a tab. Nodes fills in
        /// Name and Depth after the walk.
        /// </summary>
        public sealed class Node
        {
            public Element Element;
            public Element[] Chain;   // from the page down to Element
            /// <summary>
            /// The number of printed ancestors between the page and Element, plus one. It stays 0
            /// for toolbar items and tabs, which Render prints on their own lines and leaves out of
            /// the tree.
            /// </summary>
            public int Depth;
            public string Name;
        }

        /// <summary>
        /// Names stops climbing base types at this assembly. Line also hides unnamed, silent
        /// elements whose type comes from it.
        /// </summary>
        static readonly Assembly XF = typeof(Element).Assembly;

        // the modal on top, else the flyout when it is open, else the Detail's current page
        public static Page TopPage(out bool modal)
        {
            modal = false;
            var main = Application.Current?.MainPage;
            // There is no page without an application and a main page, so callers must handle
            // null.
            if (main == null) return null;
            var modals = main.Navigation.ModalStack;
            // The last modal pushed is the one on top, and it is unwrapped the same way as the
            // main page.
            if (modals.Count > 0) { modal = true; return Inner(modals[modals.Count - 1]); }
            return Inner(main);
        }

        /// <summary>
        /// Recurses through containers to the page actually shown. For example, a FlyoutPage whose
        /// flyout is closed goes to its Detail; if that is a NavigationPage, its CurrentPage is
        /// taken.
        /// </summary>
        static Page Inner(Page p)
        {
            switch (p)
            {
                case FlyoutPage f: return Inner(f.IsPresented ? f.Flyout : f.Detail);
                // A navigation or tabbed page with no current page is returned itself rather than
                // null.
                case NavigationPage n: return n.CurrentPage == null ? n : Inner(n.CurrentPage);
                case TabbedPage t: return t.CurrentPage == null ? t : Inner(t.CurrentPage);
            }
            return p;
        }

        /// <summary>
        /// True if the top page or any ancestor page is busy, if the main page is busy, or if the
        /// page's BindingContext has a bool IsBusy property set to true.
        /// </summary>
        public static bool Busy()
        {
            var page = TopPage(out _);
            for (Element e = page; e != null; e = e.Parent)
                if (e is Page p && p.IsBusy) return true;
            if (Application.Current?.MainPage?.IsBusy == true) return true;
            var bc = page?.BindingContext;
            // Found by reflection, so any binding context with a public IsBusy counts. A missing
            // property or a non-bool value gives false.
            return bc?.GetType().GetProperty("IsBusy")?.GetValue(bc) is bool b && b;
        }

        // toolbar items and tabs of the top page, then its visible elements in tree order
        public static List<Node> Nodes(Page page)
        {
            var list = new List<Node>();
            if (page == null) return list;
            // A toolbar item's chain is just the page and the item, so TapAction reaches it by its
            // own case.
            foreach (var t in Toolbar(page)) list.Add(new Node { Element = t, Chain = new Element[] { page, t } });
            // Tabs are listed only when the page sits directly in a TabbedPage.
            if (page.Parent is TabbedPage tp)
                foreach (var c in tp.Children) list.Add(new Node { Element = c, Chain = new Element[] { tp, c } });
            // This marks where the walked tree begins, after the toolbar items and tabs.
            var start = list.Count;
            Walk(page, new List<Element>(), list, new HashSet<Element>(ReferenceEqualityComparer.Instance));
            // Walk adds the page itself first, at index start.
            list.RemoveAt(start);   // the page itself
            // The page is included so that fields declared on the page class can name its
            // children.
            var names = Names(list.Select(n => n.Element).Append(page));
            foreach (var n in list) n.Name = Name(n.Element, names);
            // These are the elements Line prints; silent containers add no indentation.
            var shows = new HashSet<Element>(list.Where(n => Line(n) != null).Select(n => n.Element), ReferenceEqualityComparer.Instance);
            // For example, with a chain of page, StackLayout, Frame, Label, the middle items are
            // StackLayout and Frame. If only Frame prints, the Label's Depth is 2, and Render
            // indents it by 2 spaces.
            foreach (var n in list.Skip(start)) n.Depth = n.Chain.Skip(1).Take(n.Chain.Length - 2).Count(shows.Contains) + 1;
            return list;
        }

        /// <summary>
        /// A depth-first, pre-order walk. The chain list is shared and pushed and popped. The seen
        /// set compares by reference, so an element reached twice is listed once.
        /// </summary>
        static void Walk(Element e, List<Element> chain, List<Node> list, HashSet<Element> seen)
        {
            // An invisible element is skipped along with its whole subtree, except a focused
            // DatePicker or TimePicker.
            if (e == null || !seen.Add(e) || e is VisualElement ve && !ve.IsVisible && !(ve.IsFocused && (e is DatePicker || e is TimePicker))) return;   // a focused hidden picker: its dialog is open
            // This check applies only once the main page has a height. A TranslationY equal to
            // that height already counts as off screen.
            if (e is VisualElement off && Application.Current?.MainPage?.Height > 0 && off.TranslationY >= Application.Current.MainPage.Height) return;   // moved below the screen
            chain.Add(e);
            list.Add(new Node { Element = e, Chain = chain.ToArray() });
            // A null LogicalChildren is treated as no children.
            IEnumerable<Element> children = e.LogicalChildren ?? (IEnumerable<Element>)Array.Empty<Element>();
            // For example, at Position 2 only the third child is walked.
            if (e is CarouselView cv) children = children.Skip(cv.Position).Take(1);   // a phone shows one page of a carousel
            if (e is CarouselPage cp) children = children.Where(c => c == cp.CurrentPage);
            // The children are copied into a list before the recursion starts.
            foreach (var c in children.ToList()) Walk(c, chain, list, seen);
            // Popping keeps the chain equal to the caller's path for its next sibling.
            chain.RemoveAt(chain.Count - 1);
        }

        /// <summary>
        /// Collects from the page up through its ancestor pages, the page's own items first. Items
        /// already added are skipped, so an item shared by two pages appears once.
        /// </summary>
        static IEnumerable<ToolbarItem> Toolbar(Page page)
        {
            var items = new List<ToolbarItem>();
            for (Element e = page; e != null; e = e.Parent)
                if (e is Page p) items.AddRange(p.ToolbarItems.Where(x => !items.Contains(x)));
            return items;
        }

        // x:Name: StyleId or AutomationId, else the field of a page or view (the generator makes one per x:Name) that holds the element
        static Dictionary<Element, string> Names(IEnumerable<Element> all)
        {
            // Keyed by reference. The element's own class is scanned before its base classes, and
            // the first field found for a child wins. An auto-property backing field such as
            // <Title>k__BackingField yields the name Title.
            var map = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
            foreach (var e in all)
                for (var t = e.GetType(); t != null && t.Assembly != XF && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(e) is Element v && v != e && !map.ContainsKey(v))
                            map[v] = f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name;
            return map;
        }

        /// <summary>
        /// StyleId wins over AutomationId, which wins over a field name. Null means the element has
        /// no name.
        /// </summary>
        static string Name(Element e, Dictionary<Element, string> names)
        {
            if (!string.IsNullOrEmpty(e.StyleId)) return e.StyleId;
            if (!string.IsNullOrEmpty(e.AutomationId)) return e.AutomationId;
            return names.TryGetValue(e, out var n) ? n : null;
        }

        /// <summary>
        /// opened counts Launcher.Opened entries already printed, and settingsShown is the last
        /// SettingsUIShown value seen. Together they let Render report only what is new since the
        /// previous Render.
        /// </summary>
        static int opened, settingsShown;

        /// <summary>
        /// Builds the whole screen text: a header, tabs, toolbar and indented tree, then alerts,
        /// toasts, opened links, settings, notifications and badge. It clears the toast list and
        /// advances both counters, so those events appear in one Render only.
        /// </summary>
        public static string Render()
        {
            var sb = new StringBuilder();
            var page = TopPage(out var modal);
            if (page == null) sb.AppendLine("(no page)");
            else
            {
                // A header looks like this: == LoginPage "Sign in" (modal) (busy).
                sb.Append("== ").Append(page.GetType().Name);
                if (!string.IsNullOrWhiteSpace(page.Title)) sb.Append(" ").Append(Q(page.Title));
                if (modal) sb.Append(" (modal)");
                if (Busy()) sb.Append(" (busy)");
                if (PriteTro.Droid.MegaActivity.Instance?.IsFullScreen == true) sb.Append(" (full screen)");
                sb.AppendLine();
                var nodes = Nodes(page);
                if (page.Parent is TabbedPage tp)
                    sb.AppendLine("tabs: " + string.Join(" ", tp.Children.Select(c => (c == tp.CurrentPage ? "[*" : "[") + c.Title + "]")));
                var tools = nodes.Where(n => n.Element is ToolbarItem).ToList();
                if (tools.Count > 0) sb.AppendLine("toolbar: " + string.Join(" ", tools.Select(n => "[" + ToolText((ToolbarItem)n.Element, n.Name) + "]")));
                foreach (var n in nodes.Where(n => n.Depth > 0))
                {
                    var line = Line(n);
                    // The indent is 2*Depth-2 spaces, so depth 1 has no indent and depth 3 has
                    // four spaces.
                    if (line != null) sb.Append(' ', 2 * n.Depth - 2).AppendLine(line);
                }
            }
            foreach (var d in DialogRequest.Pending.ToList())
            {
                // Each pending alert prints its title and flattened message on one line. Its
                // buttons go on the next line, indented three spaces.
                sb.Append("-- alert");
                if (!string.IsNullOrEmpty(d.Title)) sb.Append(" ").Append(Q(d.Title));
                if (!string.IsNullOrEmpty(d.Message)) sb.Append(": ").Append(Flat(d.Message));
                sb.AppendLine().AppendLine("   " + string.Join(" ", d.Buttons.Select(b => "[" + b + "]")));
            }
            // Toasts are printed once, then cleared, under a lock on the list itself.
            lock (Android.Widget.Toast.Shown)
            {
                foreach (var t in Android.Widget.Toast.Shown) sb.AppendLine("-- toast: " + Flat(t?.ToString()));
                Android.Widget.Toast.Shown.Clear();
            }
            lock (Xamarin.Essentials.Launcher.Opened)
            {
                var all = Xamarin.Essentials.Launcher.Opened;   // what the app opened since the last screen
                // Min guards against a list that is shorter than the counter; nothing is printed,
                // and the counter is reset. For example, with opened=3 and five entries, the 4th
                // and 5th are printed.
                foreach (var o in all.Skip(Math.Min(opened, all.Count))) sb.AppendLine("-- opened: " + o);
                opened = all.Count;
            }
            // The value is treated as a counter: any increase prints one line, however large the
            // increase.
            if (Xamarin.Essentials.AppInfo.SettingsUIShown > settingsShown) sb.AppendLine("-- app settings shown");   // the OS settings page of the app
            settingsShown = Xamarin.Essentials.AppInfo.SettingsUIShown;
            // Unlike toasts, notifications are not cleared, so they are printed on every Render
            // while present.
            lock (Android.App.NotificationManager.Notifications)
                foreach (var n in Android.App.NotificationManager.Notifications)
                    sb.AppendLine($"-- notification {n.Id}: {Flat(n.Extras.GetString(Android.App.Notification.ExtraTitle))}: {Flat(n.Extras.GetString(Android.App.Notification.ExtraText))}"
                        + (n.Number > 0 ? $" (badge {n.Number})" : ""));
            // This is 0 when no badge implementation is set.
            var badge = PriteTro.Droid.Badge.Badge.Implementation?.Count ?? 0;
            if (badge > 0) sb.AppendLine("-- badge: " + badge);
            return sb.ToString();
        }

        /// <summary>
        /// The label is the text, else the icon's file, else the element name, else "?".
        /// </summary>
        static string ToolText(ToolbarItem t, string name) => !Empty(t.Text) ? t.Text : FileName(t.IconImageSource) ?? name ?? "?";

        static string Line(Node n) => Line(n.Element, n.Name);

        /// <summary>
        /// Returning null hides the element. That happens only when it has nothing to say, no name
        /// and no tap, and it is a Forms type, a Layout or a Cell; other types always print. An
        /// example line: Button#login "Sign in" (tap) (disabled).
        /// </summary>
        static string Line(Element e, string name)
        {
            var what = Say(e);
            var tap = e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            if (what == null && name == null && !tap && (e.GetType().Assembly == XF || e is Layout || e is Cell)) return null;
            return e.GetType().Name + (name != null ? "#" + name : "") + (what != null ? " " + what : "")
                + (tap ? " (tap)" : "") + Native(e) + (e is VisualElement ve && !ve.IsEnabled ? " (disabled)" : "");
        }

        // what an element has to say: text, value, checked state, source
        static string Say(Element e)
        {
            switch (e)
            {
                // A color is added only when the label's TextColor is not the default.
                case Label l: return Empty(LabelText(l)) ? null : Q(LabelText(l)) + (l.TextColor.IsDefault ? "" : " color=" + l.TextColor.ToHex());
                // IsToggled is read by reflection, so any button subclass with a true IsToggled
                // shows [on].
                case Button b: return (!Empty(b.Text) ? Q(b.Text) : FileName(b.ImageSource)) + (b.GetType().GetProperty("IsToggled")?.GetValue(b) is true ? " [on]" : "");   // a toggle button's state
                // A password is masked with one star per character, so "abc" shows as "***".
                case Entry en: return Q(en.IsPassword ? new string('*', (en.Text ?? "").Length) : en.Text) + Placeholder(en.Placeholder) + (en.BackgroundColor.IsDefault ? "" : " bg=" + en.BackgroundColor.ToHex());
                case Editor ed: return Q(ed.Text) + Placeholder(ed.Placeholder);
                case SearchBar sb: return Q(sb.Text) + Placeholder(sb.Placeholder);
                case CheckBox c: return c.IsChecked ? "[x]" : "[ ]";
                case Switch s: return s.IsToggled ? "[on]" : "[off]";
                // An in-range SelectedIndex picks from Items; otherwise SelectedItem is shown.
                case Picker p: return Q(p.SelectedIndex >= 0 && p.Items != null && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : p.SelectedItem?.ToString()) + (Empty(p.Title) ? "" : " title " + Q(p.Title));
                case DatePicker d: return d.Date.ToString("yyyy-MM-dd");
                case TimePicker t: return t.Time.ToString(@"hh\:mm");
                // This uses the invariant culture with up to two decimals, so 0.333 shows as
                // "0.33".
                case ProgressBar pb: return pb.Progress.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                case ActivityIndicator ai: return ai.IsRunning ? "running" : null;
                case ImageButton ib: return FileName(ib.Source);
                case Image im: return FileName(im.Source);
                // When the native view has loaded a URL rather than data, the URL is shown with
                // its title, or "(loading)" before any HTML arrives. Otherwise the Forms source is
                // shown.
                case WebView w: return NativeWeb(w) is Android.Webkit.WebView a && a.LoadedData == null && a.Url != null
                    ? a.Url + (a.Html == null ? " (loading)" : " " + Q(a.Title)) : Web(w.Source);
                case Xamarin.Forms.Shapes.Line ln: return $"x {ln.X1:0}-{ln.X2:0}" + (ln.Stroke is SolidColorBrush sc ? " color=" + sc.Color.ToHex() : "");
                case SkiaSharp.Views.Forms.SKCanvasView sk: return Canvas(sk);
                // For example, Position 0 with three children shows "1/3".
                case CarouselView cv: return $"{cv.Position + 1}/{e.LogicalChildren.Count}";
                case ListView lv: return $"({e.LogicalChildren.Count} items)";
                case SelectableItemsView si: return $"({e.LogicalChildren.Count} items)";
            }
            return null;
        }

        // a canvas: the size it paints, and the bitmap it holds (a photo view's CroppedBitmap)
        static string Canvas(SkiaSharp.Views.Forms.SKCanvasView v) =>
            $"canvas {v.CanvasSize.Width}x{v.CanvasSize.Height}" + (v.GetType().GetProperty("CroppedBitmap")?.GetValue(v) is SkiaSharp.SKBitmap b ? $" image {b.Width}x{b.Height}" : "");

        /// <summary>
        /// A label without Text uses the text of its spans joined together. It is null when there
        /// is neither.
        /// </summary>
        static string LabelText(Label l) => !Empty(l.Text) ? l.Text
            : l.FormattedText == null ? null : string.Concat(l.FormattedText.Spans.Select(s => s.Text));

        static string Placeholder(string p) => Empty(p) ? "" : " placeholder " + Q(p);

        /// <summary>
        /// The result is a file path or a URI, a byte count for a stream, or the source type name
        /// in parentheses.
        /// </summary>
        static string FileName(ImageSource src)
        {
            switch (src)
            {
                case null: return null;
                case FileImageSource f: return f.File;
                case UriImageSource u: return u.Uri?.ToString();
                case StreamImageSource st: return Loaded(st);
            }
            return "(" + src.GetType().Name + ")";
        }

        /// <summary>
        /// A weak table, so an entry lives only as long as its image source. Each source gets a
        /// single read task.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StreamImageSource, System.Threading.Tasks.Task<long>> loaded = new System.Runtime.CompilerServices.ConditionalWeakTable<StreamImageSource, System.Threading.Tasks.Task<long>>();

        // a stream image as a phone draws it: its bytes read once, off the UI thread; one still loading is asked again on the next screen
        static string Loaded(StreamImageSource src)
        {
            // The factory runs only on the first request for a source; later calls reuse the same
            // task.
            var t = loaded.GetValue(src, s =>
            {
                var open = s.Stream;
                return System.Threading.Tasks.Task.Run(async () =>
                {
                    using (var stream = open == null ? null : await open(System.Threading.CancellationToken.None))
                    {
                        if (stream == null) return -1L;
                        var ms = new System.IO.MemoryStream();
                        await stream.CopyToAsync(ms);
                        return ms.Length;
                    }
                });
            });
            // Waits up to 20 seconds. A timeout gives "(image loading)" and keeps the task for the
            // next call. No stream, or a failed read, gives "(no image)".
            try { return !t.Wait(20000) ? "(image loading)" : t.Result < 0 ? "(no image)" : $"(image {t.Result} bytes)"; }
            catch { return "(no image)"; }
        }

        // the native web view of a web view's renderer: what it loaded (address, title)
        public static Android.Webkit.WebView NativeWeb(Element e) => e is WebView w && AndroidPlatform.GetRenderer(w) is WebViewRenderer r ? r.Control : null;

        // what a renderer did to its native view: an entry's image, an image button's tint
        static string Native(Element e)
        {
            // Android's CompoundDrawables are ordered left, top, right, bottom, so index 0 is the
            // left image and index 2 the right one.
            switch (e is VisualElement ve ? AndroidPlatform.GetRenderer(ve) : null)
            {
                case EntryRenderer r when r.Control?.CompoundDrawables[0] != null: return " (image left)";
                case EntryRenderer r when r.Control?.CompoundDrawables[2] != null: return " (image right)";
                case ImageButtonRenderer r when r.ColorFilter is Android.Graphics.PorterDuffColorFilter f: return " (tint " + f.Color + ")";
            }
            return "";
        }

        /// <summary>
        /// Tags are replaced by spaces; Q then collapses the spaces and cuts the text to 160
        /// characters.
        /// </summary>
        static string Web(WebViewSource src)
        {
            switch (src)
            {
                case UrlWebViewSource u: return u.Url;
                case HtmlWebViewSource h: return "html " + Q(Regex.Replace(h.Html ?? "", "<[^>]*>", " "));
            }
            return null;
        }

        /// <summary>
        /// Whitespace-only text counts as empty.
        /// </summary>
        static bool Empty(string s) => string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Line breaks and the whitespace around them become " | ", and other runs of spaces
        /// collapse. For example, "a \n  b" becomes "a | b". Anything over 160 characters is cut
        /// and ends in "…".
        /// </summary>
        static string Flat(string s)
        {
            s = Regex.Replace((s ?? "").Trim(), @"\s*\n\s*", " | ");
            s = Regex.Replace(s, @"[ \t\r]+", " ");
            return s.Length > 160 ? s.Substring(0, 160) + "…" : s;
        }

        /// <summary>
        /// Null becomes "" inside the quotes.
        /// </summary>
        static string Q(string s) => "\"" + Flat(s) + "\"";

        /// <summary>
        /// Both sides are trimmed and compared ignoring case; a null on either side is false. In
        /// Has, a blank search text never matches.
        /// </summary>
        public static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        public static bool Has(string a, string b) => a != null && !string.IsNullOrWhiteSpace(b) && a.IndexOf(b.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        // the texts a command may name an element by
        static IEnumerable<string> Words(Element e)
        {
            // Other element types yield nothing. Null texts may be yielded; Named filters them
            // out.
            switch (e)
            {
                case Label l: yield return LabelText(l); break;
                case Button b: yield return b.Text; yield return FileName(b.ImageSource); break;
                case MenuItem m: yield return m.Text; yield return FileName(m.IconImageSource); break;
                case Entry en: yield return en.Placeholder; break;
                case Editor ed: yield return ed.Placeholder; break;
                case SearchBar sb: yield return sb.Placeholder; break;
                case Picker p: yield return p.Title; break;
                case ImageButton ib: yield return FileName(ib.Source); break;
                case Image im: yield return FileName(im.Source); break;
                case Page pg: yield return pg.Title; break;
            }
        }

        /// <summary>
        /// A text also matches by its file name without extension, so "icons/save.png" matches
        /// "save".
        /// </summary>
        static bool Named(IEnumerable<string> words, string q, Func<string, string, bool> eq) =>
            words.Where(w => w != null).Any(w => eq(w, q) || eq(System.IO.Path.GetFileNameWithoutExtension(w), q));

        // the elements on screen that q names and that can take the action: by name, by text, by Type or Type[n], by part of the text
        public static IEnumerable<Node> Find(string q, Func<Node, Action> action)
        {
            // Only nodes that have an action are candidates, so Type[n] counts among those alone.
            var nodes = Nodes(TopPage(out _)).Where(n => action(n) != null).ToList();
            // Results come in order: exact name, exact text, Type[n], then partial text. Distinct
            // keeps each node's first place, so the strongest match comes first.
            var found = nodes.Where(n => Same(n.Name, q)).Concat(nodes.Where(n => Named(Words(n.Element), q, Same))).ToList();
            var m = Regex.Match(q ?? "", @"^(\w+)(?:\[(\d+)\])?$");
            if (m.Success)
            {
                var typed = nodes.Where(n => Same(n.Element.GetType().Name, m.Groups[1].Value)).ToList();
                // Without an index the first node of that type is taken. An index of 0 or past the
                // end adds nothing.
                var i = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) - 1 : 0;
                if (i >= 0 && i < typed.Count) found.Add(typed[i]);
            }
            found.AddRange(nodes.Where(n => Named(Words(n.Element), q, Has)));
            return found.Distinct();
        }

        // what a tap on the node does: the nearest element on its chain that takes a tap
        public static Action TapAction(Node n)
        {
            // ToolbarItem comes before MenuItem because a toolbar item is also a menu item. A tab
            // page is tapped by making it the current tab.
            switch (n.Element)
            {
                case ToolbarItem ti: return () => ti.Activate();
                case MenuItem mi: return () => mi.Activate();
                case Page p when p.Parent is TabbedPage tp: return () => tp.CurrentPage = p;
            }
            var chain = n.Chain;
            // Walks from the element up toward the page and stops at the first Page; the first
            // element that takes a tap wins. For example, a Label inside a Grid with a tap
            // recognizer fires the Grid's recognizer.
            for (int i = chain.Length - 1; i >= 0 && !(chain[i] is Page); i--)
            {
                // This is the binding context of the element one step below, which ListView and
                // SelectableItemsView use as the tapped item.
                var item = i + 1 < chain.Length ? chain[i + 1].BindingContext : null;
                switch (chain[i])
                {
                    case Button b: return () => b.SendClicked();
                    case ImageButton ib: return () => ib.SendClicked();
                    case CheckBox c: return () => c.IsChecked = !c.IsChecked;
                    case Entry en: return () => en.Focus();
                    case Switch s: return () => s.IsToggled = !s.IsToggled;
                    case View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                        // Only the first tap recognizer is fired.
                        var t = v.GestureRecognizers.OfType<TapGestureRecognizer>().First();
                        return () => t.SendTapped(v);
                    case ListView lv when i + 1 < chain.Length: return () => lv.NotifyItemTapped(item);
                    case SelectableItemsView sv when i + 1 < chain.Length: return () => sv.SelectedItem = item;
                }
            }
            // Null means nothing on the chain takes a tap, and Find then leaves the node out.
            return null;
        }
    }
}
