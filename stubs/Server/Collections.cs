// Stand-in for the Mirirel server: collections (columns and stored rows, filtered by tab, search, filters and parameters),
// their actions (mode=action: rows changed in memory, refusals, results), their images, and the descriptors of their feed items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MirirelStandIn
{
    public static class Collections
    {
        static JsonObject D = new JsonObject();
        static readonly Dictionary<string, JsonArray> Rows = new Dictionary<string, JsonArray>();   // collection id -> its rows, changed by actions
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(WebApplication app)
        {
            D = Srv.Load("collections.json")?.AsObject() ?? new JsonObject();
            Rows.Clear();
            foreach (var c in D["collections"]?.AsObject() ?? new JsonObject()) {
                Rows[c.Key] = c.Value["rows"]?.DeepClone().AsArray() ?? new JsonArray();
                string id = c.Key;
                Srv.Collections[id] = ctx => List(ctx, id);
            }
            foreach (var a in D["actions"]?.AsObject() ?? new JsonObject()) {
                var def = a.Value.AsObject();
                Srv.Actions[a.Key] = ctx => Act(ctx, def);
            }
            Feed.ObjectText = Descriptor;
            app.MapGet("/mobileservice/collections/img/{name}", (HttpContext http, string name) => {
                if (Srv.Auth(http).Item1 == null) return Results.StatusCode(401);
                if (D["images"]?[name] is JsonNode b64) return Srv.File(Convert.FromBase64String((string)b64), "image/png", name);
                if ((long?)D["generated"]?[name] is long size) {   // a large image: a PNG signature and zeros, sent with its length
                    var data = new byte[size];
                    new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(data, 0);
                    return Srv.File(data, "image/png", name);
                }
                return Results.NotFound();
            });
        }

        static JsonObject Def(string id) => D["collections"]?[id ?? ""] as JsonObject;

        // The text of a feed item: the descriptor the app reads (templates URL-encoded, tabs, filters; offline: columns and rows too).
        static string Descriptor(JsonObject o)
        {
            var d = new JsonObject();
            foreach (var kv in o)
                switch (kv.Key) {
                    case "collection": break;
                    case "list": d["xamllisttemplate"] = WebUtility.UrlEncode(Lines(kv.Value)); break;
                    case "cards": d["xamlcardtemplates"] = new JsonArray(kv.Value.AsObject().Select(c => (JsonNode)new JsonArray(c.Key, WebUtility.UrlEncode(Lines(c.Value)))).ToArray()); break;
                    default: d[kv.Key] = kv.Value?.DeepClone(); break;
                }
            var def = Def((string)o["collection"]);
            if (def != null) {
                if (def["tabs"] != null) d["tabsjson"] = def["tabs"].DeepClone();
                if (def["filters"] != null) d["filtersjson"] = def["filters"].DeepClone();
                if (o.Parent?["offline"] is JsonValue off && off.GetValueKind() == JsonValueKind.True) {
                    d["columns"] = def["columns"]?.DeepClone();
                    lock (Rows) d["data"] = Rows[(string)o["collection"]].DeepClone();
                }
            }
            return d.ToJsonString(Json);
        }

        static string Lines(JsonNode n) => n is JsonArray a ? string.Join("\n", a.Select(l => (string)l)) : (string)n ?? "";

        // mode=collection: the columns and the rows that pass the tab, the search, the filters and the column parameters.
        static IResult List(Ctx ctx, string id)
        {
            var def = Def(id);
            var filters = Filters(def);
            var (pars, chosen) = Parameters(ctx["parameters"], filters.Select(f => (string)f["id"]).ToHashSet());
            IEnumerable<JsonObject> rows;
            lock (Rows) rows = Rows[id].OfType<JsonObject>().Select(r => r.DeepClone().AsObject()).ToList();
            if (pars.TryGetValue("tab", out var tab) && def["tabs"]?.AsArray().OfType<JsonObject>().FirstOrDefault(t => (string)t["id"] == tab) is JsonObject t && t["field"] != null)
                rows = rows.Where(r => Str(r[(string)t["field"]]) == (string)t["value"]);
            if (pars.TryGetValue("search_string", out var s) && !string.IsNullOrWhiteSpace(s))
                rows = rows.Where(r => r.Any(kv => kv.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    && !kv.Key.StartsWith("cmd") && ((string)v).Contains(s.Trim(), StringComparison.OrdinalIgnoreCase)));
            foreach (var (fid, value) in chosen)
                if (filters.FirstOrDefault(f => (string)f["id"] == fid) is JsonObject f && !string.IsNullOrEmpty(value))
                    rows = rows.Where(r => Pass(f, Str(r[(string)f["field"] ?? fid]), value));
            var columns = def["columns"]?.AsArray() ?? new JsonArray();
            foreach (var p in pars)
                if (columns.Any(c => (string)c["data"] == p.Key)) rows = rows.Where(r => Str(r[p.Key]) == p.Value);
            var o = new JsonObject { ["columns"] = columns.DeepClone(), ["data"] = new JsonArray(rows.Select(r => (JsonNode)r).ToArray()) };
            return Srv.Ok(new XElement("JSON", new XCData(o.ToJsonString(Json))));
        }

        // The filter definitions; "@filter_action" takes them from the rows of another collection.
        static List<JsonObject> Filters(JsonObject def)
        {
            var l = new List<JsonObject>();
            foreach (var f in def?["filters"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                if ((string)f["id"] == "@filter_action") lock (Rows) l.AddRange(Rows.GetValueOrDefault((string)f["tab"] ?? "")?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>());
                else l.Add(f);
            return l;
        }

        // "k=v;tab=x;search_string=y;filters=<enc k>=<enc v>;<enc k>=<enc v>": the pairs after "filters=" whose key is a filter are filters.
        static (Dictionary<string, string>, List<(string, string)>) Parameters(string s, HashSet<string> filterIds)
        {
            var pars = new Dictionary<string, string>();
            var chosen = new List<(string, string)>();
            bool inFilters = false;
            foreach (var p in (s ?? "").Split(';')) {
                int i = p.IndexOf('=');
                if (i <= 0) continue;
                string k = p.Substring(0, i), v = p.Substring(i + 1);
                if (k == "filters") { inFilters = true; i = v.IndexOf('='); if (i > 0) chosen.Add((Dec(v.Substring(0, i)), Dec(v.Substring(i + 1)))); }
                else if (inFilters && filterIds.Contains(Dec(k))) chosen.Add((Dec(k), Dec(v)));
                else pars[k] = v;
            }
            return (pars, chosen);
        }

        static string Dec(string s) => WebUtility.UrlDecode(s);

        static string Str(JsonNode n) => n == null ? null : n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? (string)v : n.ToJsonString();

        // Select: the entry value; Multi: "v1=t1~v2=t2" (any of them); Date: dd.MM.yyyy (on or after); text: a part of the value.
        static bool Pass(JsonObject f, string have, string want)
        {
            have ??= "";
            switch ((string)f["op"]) {
                case "any":
                    var mine = have.Split(',').Select(x => x.Trim());
                    return want.Split('~').Select(x => x.Split('=')[0]).Any(w => w == "" || mine.Contains(w));
                case "from":
                    return DateTime.TryParseExact(want, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                        && DateTime.TryParse(have, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d >= from;
                case "contains": return have.Contains(want, StringComparison.OrdinalIgnoreCase);
                default: return have == want;
            }
        }

        // mode=action: finds the row of data_json (by id) in the action's collection and changes it by "set", aux_p ("k=v;k=v")
        // and, with "fields", the card's editors (fields_json); "refuse" names a row field that makes the server say no.
        static IResult Act(Ctx ctx, JsonObject def)
        {
            string cid = (string)def["collection"];
            JsonObject data, fields = null;
            try {
                data = JsonNode.Parse(ctx["data_json"] ?? "null") as JsonObject;
                if (!string.IsNullOrEmpty(ctx["fields_json"])) fields = JsonNode.Parse(ctx["fields_json"]) as JsonObject;
            }
            catch (JsonException e) { return Srv.Error(12, "bad action data: " + e.Message); }
            lock (Rows) {
                var row = Rows.GetValueOrDefault(cid ?? "")?.OfType<JsonObject>().FirstOrDefault(r => (string)r["id"] != null && Str(r["id"]) == Str(data?["id"]));
                if (row == null) return Srv.Error(11, $"no row '{Str(data?["id"])}' in {cid}");
                if (def["refuse"] is JsonObject no && row[(string)no["field"]] is JsonValue b && b.GetValueKind() == JsonValueKind.True)
                    return Srv.Error((int?)no["code"] ?? 20, (string)no["message"] ?? "refused");
                var changed = new List<string>();
                void Set(string k, JsonNode v) { if (k == "id") return; row[k] = v; changed.Add(k); }
                foreach (var kv in def["set"]?.AsObject() ?? new JsonObject()) Set(kv.Key, kv.Value?.DeepClone());
                foreach (var kv in Srv.SplitPairs(ctx["aux_p"])) Set(kv.Key, Dec(kv.Value));
                if (def["fields"] != null && fields != null)
                    foreach (var kv in fields) {
                        if (kv.Value is JsonArray list && row[kv.Key] is JsonArray cells) { Cells(cells, list); changed.Add(kv.Key); }
                        else if (kv.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String && DateTime.TryParseExact((string)v, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                            Set(kv.Key, dt.ToString("yyyy-MM-dd"));
                        else Set(kv.Key, kv.Value?.DeepClone());
                    }
                Console.WriteLine($"action {ctx["code"]} on {cid}/{Str(row["id"])}: {string.Join(",", changed)}");
                return Srv.Ok(new XElement("result", $"status=ok;id={Str(row["id"])};changed={string.Join(",", changed)}"));
            }
        }

        // A list field: each row of the card sends the values of its editable cells, in order.
        static void Cells(JsonArray cells, JsonArray values)
        {
            for (int r = 0; r < Math.Min(cells.Count, values.Count); r++) {
                var editable = (cells[r] as JsonArray)?.OfType<JsonObject>().Where(c => c["editable"] is JsonValue e && e.GetValueKind() == JsonValueKind.True).ToList();
                var vals = values[r] as JsonArray;
                for (int c = 0; editable != null && vals != null && c < Math.Min(editable.Count, vals.Count); c++)
                    editable[c]["value"] = vals[c] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? ((bool)v ? "True" : "False") : Str(vals[c]);
            }
        }
    }
}
