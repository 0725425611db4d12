// Stand-in for the Mirirel server: action forms (load, validate and store submissions with their files, answer with a
// result form or a message) and the catalogs of foreign_elem fields, collection_code=uni_catalog_list (data/forms.json).
//   load:   basic-list.xml mode=action, code=<form>, aux_p=<k=v&k=v>, no fields_json -> <JSON>{form}</JSON>
//   submit: the same with fields_json={"name":value,...} and one multipart file part per file field (part name = field name)
//           -> <JSON>{result form}</JSON> or <result>ALERT=...;CLOSE</result>; a wrong value -> <error value="2x">
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MirirelStandIn
{
    public static class Forms
    {
        static JsonObject D;
        // login -> the stored submissions: {form, aux, values, files: {field: {name, size, sha1}}}
        static readonly Dictionary<string, List<JsonObject>> Stored = new Dictionary<string, List<JsonObject>>();
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(WebApplication app)
        {
            D = Srv.Load("forms.json")?.AsObject() ?? new JsonObject();
            lock (Stored) Stored.Clear();
            foreach (var f in D["forms"]?.AsObject() ?? new JsonObject()) {
                string code = f.Key;
                Srv.Actions[code] = ctx => ctx["fields_json"] == null ? Load(ctx, code) : Submit(ctx, code);
            }
            Srv.Collections["uni_catalog_list"] = Catalog;
            // What the user's submissions stored (to check them from outside the app).
            app.MapGet("/mobileservice/forms/submissions", (HttpContext http) => {
                string login = Srv.Auth(http).Item1;
                if (login == null) return Results.StatusCode(401);
                lock (Stored) return Results.Text(new JsonArray(Mine(login).Select(s => s.DeepClone()).ToArray()).ToJsonString(Json), "application/json");
            });
        }

        static List<JsonObject> Mine(string login) => Stored.TryGetValue(login, out var l) ? l : Stored[login] = new List<JsonObject>();

        static JsonObject Def(string code) => D["forms"]?[code]?.AsObject();

        // aux_p "k=v&k=v" (or ';'), URL-decoded
        static Dictionary<string, string> Aux(Ctx ctx) =>
            (ctx["aux_p"] ?? "").Split('&', ';').Select(p => p.Split('=', 2)).Where(p => p[0] != "")
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");

        // {user} and {key} of the aux parameters
        static string Fill(string s, Ctx ctx, Dictionary<string, string> vars) => Regex.Replace(s, @"\{(\w+)\}", m =>
            m.Groups[1].Value == "user" ? (string)ctx.User["name"] ?? ctx.Login : vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

        static JsonNode FillAll(JsonNode n, Ctx ctx, Dictionary<string, string> vars) => n switch {
            JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, FillAll(p.Value, ctx, vars)))),
            JsonArray a => new JsonArray(a.Select(x => FillAll(x, ctx, vars)).ToArray()),
            JsonValue v when v.GetValueKind() == JsonValueKind.String => JsonValue.Create(Fill((string)v, ctx, vars)),
            _ => n?.DeepClone()
        };

        static List<string> Entries(string catalog) => D["catalogs"]?[catalog ?? ""]?.AsArray().Select(x => (string)x).ToList();

        static IResult Reply(JsonNode o) => Srv.Ok(new XElement("JSON", new XCData(o.ToJsonString(Json))));

        static IResult Load(Ctx ctx, string code)
        {
            var def = Def(code);
            var form = (JsonObject)FillAll(def, ctx, Aux(ctx));
            foreach (var k in new[] { "template", "reply", "reply_title", "reply_text" }) form.Remove(k);
            if (def["template"] is JsonArray t && (string)def["form_id"] is string id)
                form["xamlcardtemplates"] = new JsonArray(new JsonArray(id, Uri.EscapeDataString(string.Join("\n", t.Select(l => (string)l)))));
            foreach (var f in form["fields"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                if ((string)f["type"] == "foreign_elem" && f["display_value"] == null && int.TryParse((string)f["value"], out int i)
                    && Entries((string)f["catalog"] ?? (string)f["catalog_name"]) is List<string> list && i >= 1 && i <= list.Count)
                    f["display_value"] = list[i - 1];
            return Reply(form);
        }

        static IResult Submit(Ctx ctx, string code)
        {
            var def = Def(code);
            var aux = Aux(ctx);
            JsonObject values;
            try { values = JsonNode.Parse(ctx["fields_json"] is string s && s != "" ? s : "{}") as JsonObject; }
            catch (JsonException) { values = null; }
            if (values == null) return Srv.Error(20, "fields_json is not a JSON object");
            var files = ctx.Http.Request.HasFormContentType ? ctx.Http.Request.Form.Files : null;
            var fields = (def["fields"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()).ToDictionary(f => (string)f["name"]);
            foreach (var name in values.Select(p => p.Key).Concat(files?.Select(f => f.Name) ?? Enumerable.Empty<string>()))
                if (!fields.ContainsKey(name)) return Srv.Error(22, $"unknown field '{name}'");
            foreach (var f in fields.Values) {
                string name = (string)f["name"], type = (string)f["type"], label = (string)f["label"] ?? name;
                var v = values[name];
                var file = files?.GetFile(name);
                bool isFile = type == "file" || type == "filefoto";
                bool empty = isFile ? file == null : v == null || v.GetValueKind() == JsonValueKind.False || v.GetValueKind() == JsonValueKind.String && (string)v == "";
                if (empty) {
                    if ((string)f["validation"] == "nonempty" || (bool?)f["mandatory"] == true)
                        return Srv.Error(21, $"{label}: {(isFile ? "a file is needed" : "a value is needed")}");
                    continue;
                }
                string bad = type switch {
                    "integer" => v.GetValueKind() == JsonValueKind.Number && (double)v % 1 == 0 ? null : "a whole number is needed",
                    "real" => v.GetValueKind() == JsonValueKind.Number ? null : "a number is needed",
                    "bool" => v.GetValueKind() == JsonValueKind.True ? null : "true or false is needed",
                    "date" => v.GetValueKind() == JsonValueKind.String && DateTime.TryParseExact((string)v, new[] { "yyyy-MM-dd", "s" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? null : "a date is needed",
                    "select" => v.GetValueKind() == JsonValueKind.String && f["entries"]?.AsArray().Any(e => (string)e["value"] == (string)v) == true ? null : "not one of the choices",
                    "foreign_elem" => v.GetValueKind() == JsonValueKind.String && int.TryParse((string)v, out int i) && Entries((string)f["catalog"] ?? (string)f["catalog_name"]) is List<string> l && i >= 1 && i <= l.Count ? null : "not in the catalog",
                    "string" or "text" => v.GetValueKind() == JsonValueKind.String ? null : "a text is needed",
                    "hidden" => v is JsonValue ? null : "a plain value is needed",
                    _ => isFile ? (v != null ? "a file is needed" : null) : "this field can't be sent"
                };
                if (bad != null) return Srv.Error(23, $"{label}: {bad}");
            }
            var stored = new JsonObject { ["form"] = code, ["aux"] = new JsonObject(aux.Select(p => KeyValuePair.Create(p.Key, (JsonNode)p.Value))), ["values"] = values.DeepClone(), ["files"] = new JsonObject() };
            foreach (var file in files ?? (IFormFileCollection)new FormFileCollection()) {
                using var ms = new MemoryStream();
                file.CopyTo(ms);
                stored["files"][file.Name] = new JsonObject { ["name"] = file.FileName, ["size"] = ms.Length, ["sha1"] = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(ms.ToArray())).ToLowerInvariant() };
            }
            int n;
            lock (Stored) { Mine(ctx.Login).Add(stored); n = Mine(ctx.Login).Count; }
            Console.WriteLine($"form {code} #{n} of {ctx.Login}: {stored.ToJsonString(Json)}");
            var vars = new Dictionary<string, string>(aux) { ["n"] = n.ToString(), ["files"] = Files(stored) };
            foreach (var p in values.Where(p => p.Value != null))
                vars[p.Key] = p.Value.GetValueKind() == JsonValueKind.String ? (string)p.Value : p.Value.ToJsonString();
            string text = Fill((string)def["reply_text"] ?? "Saved (#{n}).", ctx, vars);
            if ((string)def["reply"] == "message")
                return Srv.Ok(new XElement("result", "ALERT=" + text.Replace(';', ',') + ";CLOSE"));
            return Reply(new JsonObject { ["title"] = (string)def["reply_title"] ?? (string)def["title"], ["message"] = text,
                ["buttons"] = new JsonArray(new JsonObject { ["type"] = "cancel", ["label"] = "Close" }) });
        }

        // "notes.txt (24 bytes), photo.png (70 bytes)"
        static string Files(JsonObject s) =>
            string.Join(", ", s["files"].AsObject().Select(p => $"{p.Value["name"]} ({p.Value["size"]} bytes)"));

        // catalog_name, paging_size, paging_index, search (URL-encoded by the app): {"total":N,"data":[{"id","disp"}]} over the matches
        static IResult Catalog(Ctx ctx)
        {
            var p = ctx.Params;
            var list = Entries(p.GetValueOrDefault("catalog_name"));
            if (list == null) return Srv.Error(24, $"unknown catalog '{p.GetValueOrDefault("catalog_name")}'");
            int size = int.TryParse(p.GetValueOrDefault("paging_size"), out int sz) && sz > 0 ? sz : 50;
            int.TryParse(p.GetValueOrDefault("paging_index"), out int index);
            string search = WebUtility.UrlDecode(p.GetValueOrDefault("search") ?? "").Trim();
            var hits = list.Select((disp, i) => (id: (i + 1).ToString(), disp)).Where(e => e.disp.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            var data = new JsonArray(hits.Skip(Math.Max(index, 0) * size).Take(size).Select(e => (JsonNode)new JsonObject { ["id"] = e.id, ["disp"] = e.disp }).ToArray());
            return Reply(new JsonObject { ["total"] = hits.Count, ["data"] = data });
        }
    }
}
