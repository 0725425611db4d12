// Stand-in for the Mirirel server: server info, login, the data feed, its files, the app settings collection,
// the version and about actions, and plain web pages (data/feed.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MirirelStandIn
{
    public static class Feed
    {
        static JsonObject D;
        static JsonObject App => D["app"]?.AsObject() ?? new JsonObject();
        const string FileUrl = "/mobileservice/file/";
        const string CssUrl = "/mobileservice/style/app.css";
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(WebApplication app)
        {
            D = Srv.Load("feed.json")?.AsObject() ?? new JsonObject();
            Srv.Users = D["users"]?.AsArray() ?? new JsonArray();
            // The other areas' data files add their own feed items and resources ("feedItems", "feedResources").
            foreach (var f in System.IO.Directory.GetFiles(Srv.DataDir, "*.json").Where(f => System.IO.Path.GetFullPath(f) != System.IO.Path.GetFullPath(Srv.FeedFile)))
                foreach (var (from, to) in new[] { ("feedItems", "items"), ("feedResources", "resources") })
                    if (JsonNode.Parse(System.IO.File.ReadAllText(f))?[from] is JsonArray extra)
                        foreach (var n in extra.ToList()) { extra.Remove(n); ((D[to] ??= new JsonArray()) as JsonArray).Add(n); }
            app.MapGet("/mobileservice/datafeed.xml", async (HttpContext http) => {
                var ctx = await Srv.Context(http);
                if (ctx["m"] == "server-info") return ServerInfo();
                if (ctx.User == null) return Srv.Error(40, "wrong login or password");
                if (ctx["duuid"] != null) Srv.State(ctx.Login)["duuid"] = ctx["duuid"];
                return DataFeed(ctx);
            });
            app.MapPost("/mobileservice/datafeed.xml", async (HttpContext http) => {
                var ctx = await Srv.Context(http);
                if (ctx["auth"] != "1") return Srv.Error(10, "unknown request");
                if (ctx.User == null) return Srv.Error(40, "wrong login or password");
                return Login(ctx);
            });
            app.MapGet(FileUrl + "{id}", (HttpContext http, string id) => {
                if (Srv.Auth(http).Item1 == null) return Results.StatusCode(401);
                var r = Resource(id);
                return r == null ? Results.NotFound() : Srv.File(Bytes(r), (string)r["mime"], (string)r["title"] ?? id);
            });
            app.MapGet(CssUrl, (HttpContext http) =>
                Srv.Auth(http).Item1 == null ? Results.StatusCode(401) : Srv.File(Encoding.UTF8.GetBytes(Css()), "text/css", "app.css"));
            app.MapGet("/pages/{name}", (HttpContext http, string name) => Page(http, name));
            Srv.Collections[(string)App["settings_app_id"] ?? "s_app"] = SettingsCollection;
            Srv.Actions[(string)App["version_action"] ?? "mobile_app_versions"] = ctx => Srv.Ok(new XElement("result",
                $"version_app_android={App["version_app_android"]};version_app_ios={App["version_app_ios"]};version_data={App["version_data"]}"));
            Srv.Actions["mobile_mt_about_server"] = AboutServer;
        }

        static IResult ServerInfo() => Srv.Ok(new XElement("server",
            new XAttribute("name", (string)D["server"]?["name"] ?? "Mirirel"),
            new XAttribute("version", (string)D["server"]?["version"] ?? ""),
            new XAttribute("time", DateTime.UtcNow.ToString("s") + "Z")));

        // POST datafeed.xml?auth=1: keeps pc and dinfo for the user, answers stamp, settings and the optional confirmation.
        static IResult Login(Ctx ctx)
        {
            var st = Srv.State(ctx.Login);
            st["pc"] = ctx["pc"] ?? "";
            st["dinfo"] = ctx["dinfo"] ?? "";
            st["login_time"] = DateTime.UtcNow.ToString("s");
            if (ctx["duuid"] != null) st["duuid"] = ctx["duuid"];
            Console.WriteLine($"login {ctx.Login}: dinfo={st["dinfo"]} pc={st["pc"]}");
            string confirmation = (string)ctx.User["confirmation"];
            return Srv.Ok(new XAttribute("stamp", Srv.Hash(Srv.FeedFile + "|" + (string)D["server"]?["name"])),
                new XAttribute("settings", (int?)ctx.User["settings"] ?? 0),
                string.IsNullOrEmpty(confirmation) ? null : new XElement("confirmation", confirmation));
        }

        static IResult DataFeed(Ctx ctx)
        {
            var content = new List<object>();
            foreach (var it in (D["items"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>())
                content.Add(Doc("doc", it));
            foreach (var w in (D["welcome"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>())
                content.Add(Doc("info_doc", w));
            // Only the resources that something in the feed links (pic, files, [[[id]]]) or that the logo/blobs use are listed.
            foreach (var r in (D["resources"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>())
                if (Linked((string)r["id"])) content.Add(FileElement("resource", r));
            if (Resource((string)D["logo"]) is JsonObject logo) content.Add(FileElement("logo", logo));
            foreach (var b in D["blobs"]?.AsObject() ?? new JsonObject())
                if (Resource((string)b.Value) is JsonObject blob) content.Add(FileElement("blob", blob, new XAttribute("code", b.Key)));
            if (D["css"] != null) content.Add(new XElement("css", new XAttribute("url", CssUrl + "?v=" + Srv.Hash(Css()))));
            return Srv.Ok(content.ToArray());
        }

        static XElement Doc(string name, JsonObject it)
        {
            string id = (string)it["id"];
            var e = new XElement(name, new XAttribute("id", id), new XAttribute("title", (string)it["title"] ?? ""));
            void Attr(string a, string v) { if (!string.IsNullOrEmpty(v)) e.SetAttributeValue(a, v); }
            Attr("parent_id", (string)it["parent"]);
            Attr("modified", (string)it["modified"]);
            Attr("pic", it["pic"] != null ? "[[[" + it["pic"] + "]]]" : null);
            Attr("rurl", (string)it["rurl"]);
            foreach (var flag in new[] { "leaf", "hidden", "menu", "default", "offline" })
                if (it[flag] is JsonValue v && v.GetValueKind() == JsonValueKind.True) Attr(flag, "1");
            if (it["cf"] != null) Attr("cf", it["cf"].ToString());
            if (it["files"] is JsonArray files) Attr("files", string.Join(",", files.Select(f => (string)f)));
            string text = id == (string)App["settings_doc_id"]
                ? new JsonObject { ["aparams"] = $"code={App["version_action"]};version_data={App["feed_version_data"]}" }.ToJsonString(Json)
                : Text(it["text"]);
            if (!string.IsNullOrEmpty(text)) e.Add(text);
            return e;
        }

        static XElement FileElement(string name, JsonObject r, params object[] more)
        {
            string id = (string)r["id"], title = (string)r["title"] ?? id;
            return new XElement(name, new XAttribute("id", id), new XAttribute("url", FileUrl + Uri.EscapeDataString(id)),
                new XAttribute("title", title), new XAttribute("mime", (string)r["mime"] ?? "application/octet-stream"),
                new XAttribute("type", Path.GetExtension(title)), new XAttribute("purpose", (int?)r["purpose"] ?? 0), more);
        }

        static bool Linked(string id)
        {
            if (id == null) return false;
            foreach (var it in (D["items"]?.AsArray() ?? new JsonArray()).Concat(D["welcome"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>()) {
                if ((string)it["pic"] == id || Text(it["text"]).Contains("[[[" + id + "]]]")) return true;
                if (it["files"] is JsonArray f && f.Any(x => (string)x == id)) return true;
            }
            return false;
        }

        static JsonObject Resource(string id) =>
            id == null ? null : (D["resources"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(r => (string)r["id"] == id);

        static byte[] Bytes(JsonObject r) =>
            r["base64"] != null ? Convert.FromBase64String((string)r["base64"]) : Encoding.UTF8.GetBytes(Text(r["text"]));

        // A text is a string or an array of lines.
        static string Text(JsonNode n) =>
            n is JsonArray a ? string.Join("\n", a.Select(l => (string)l)) : n is JsonObject o ? ObjectText(o) : (string)n ?? "";
        public static Func<JsonObject, string> ObjectText = o => o.ToJsonString(Json);   // an area may turn an object text into its own form

        static string Css() => Text(D["css"]) + "\n";

        // basic-list.xml mode=collection for @settings_app: the user's settings object, or the update pages.
        static IResult SettingsCollection(Ctx ctx)
        {
            var p = ctx.Params;
            JsonObject o;
            if (p.TryGetValue("action", out var action) && action == "UpdatePage") {
                int.TryParse(p.GetValueOrDefault("version"), out int build);
                var pages = new JsonArray();
                foreach (var u in (App["update_pages"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>())
                    if ((int?)u["build"] is not int b || b > build)
                        pages.Add(new JsonObject { ["id"] = (string)u["id"], ["desc"] = (string)u["desc"] });
                o = new JsonObject { ["objects_update"] = pages, ["marketplaces"] = App["marketplaces"]?.DeepClone() ?? new JsonArray() };
            }
            else {
                var order = new JsonObject();
                int i = 0;
                foreach (var m in ctx.User["order_menu"]?.AsArray() ?? new JsonArray()) order[(i++).ToString()] = (string)m;
                o = new JsonObject {
                    ["order_menu"] = order,
                    ["check_access"] = ctx.User["check_access"]?.DeepClone() ?? new JsonObject(),
                    ["user_name"] = (string)ctx.User["name"] ?? ctx.Login
                };
            }
            return Srv.Ok(new XElement("JSON", new XCData(new JsonObject { ["data"] = new JsonArray(o) }.ToJsonString(Json))));
        }

        // basic-list.xml mode=action code=mobile_mt_about_server, aux_p=data=<n>: base64 of {"name":...}.
        static IResult AboutServer(Ctx ctx)
        {
            if (!int.TryParse(Srv.SplitPairs(ctx["aux_p"]).GetValueOrDefault("data"), out _)) return Srv.Error(12, $"bad aux_p '{ctx["aux_p"]}'");
            var o = new JsonObject {
                ["name"] = (string)D["server"]?["name"] ?? "Mirirel",
                ["version"] = (string)D["server"]?["version"],
                ["user"] = (string)ctx.User["name"] ?? ctx.Login
            };
            return Srv.Ok(new XElement("result", Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToJsonString(Json)))));
        }

        // GET /pages/<name>: needs Basic auth and the app header; {name} and {server} are filled in.
        static IResult Page(HttpContext http, string name)
        {
            var (login, user) = Srv.Auth(http);
            if (login == null) return Results.StatusCode(401);
            if (string.IsNullOrEmpty(http.Request.Headers["x-mirirel-app"])) return Results.StatusCode(403);
            var page = D["pages"]?[name];
            if (page == null) return Results.NotFound();
            string html = Text(page).Replace("{name}", (string)user["name"] ?? login).Replace("{server}", (string)D["server"]?["name"] ?? "");
            return Results.Content(html, "text/html", Encoding.UTF8);
        }
    }
}
