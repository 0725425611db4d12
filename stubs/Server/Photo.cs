// Stand-in for the Mirirel server: a card whose photo the app's photo editor (EditFoto) replaces and deletes (data/photo.json).
//   card:   basic-list.xml mode=collection, collection_id=c_photo -> the rows with their photo URL, its facts and the commandSender
//           {"photo":[{"command":"EditFotoControlInit","param":{titleText, actionSave:"photo_save?id=<row>", actionDelete:"photo_delete?id=<row>"}}]}
//   save:   mode=action, code=photo_save, aux_p=id=<row>, one multipart file part (a PNG or JPEG whose name matches its content)
//   delete: mode=action, code=photo_delete, aux_p=id=<row>
//   photo:  GET /mobileservice/photo/<row> -> the stored file (404 when there is none)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MirirelStandIn
{
    public static class Photo
    {
        sealed class Pic { public string Name, Kind; public byte[] Data; public int Width, Height, Version; }

        static JsonObject D = new JsonObject();
        static readonly Dictionary<string, Pic> Stored = new Dictionary<string, Pic>();   // row id -> its photo
        static int version;
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(WebApplication app)
        {
            D = Srv.Load("photo.json")?.AsObject() ?? new JsonObject();
            lock (Stored) Stored.Clear();
            Srv.Collections["c_photo"] = List;
            Srv.Actions["photo_save"] = Save;
            Srv.Actions["photo_delete"] = Delete;
            app.MapGet("/mobileservice/photo/{id}", (HttpContext http, string id) => {
                if (Srv.Auth(http).Item1 == null) return Results.StatusCode(401);
                lock (Stored) return Stored.TryGetValue(id, out var p) ? Srv.File(p.Data, "image/" + p.Kind.ToLowerInvariant(), p.Name) : Results.NotFound();
            });
        }

        static IEnumerable<JsonObject> Rows => D["rows"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        static IResult List(Ctx ctx)
        {
            var data = new JsonArray();
            lock (Stored)
                foreach (var r in Rows) {
                    var row = r.DeepClone().AsObject();
                    string id = (string)r["id"];
                    var p = Stored.GetValueOrDefault(id);
                    row["photo"] = p == null ? "@nophoto.png" : $"/mobileservice/photo/{id}?v={p.Version}";
                    row["photoInfo"] = p == null ? "No photo" : $"{p.Name}: {p.Kind} {p.Width}x{p.Height}, {p.Data.Length} bytes";
                    var param = new JsonObject { ["titleText"] = (string)r["title"], ["actionSave"] = "photo_save?id=" + id, ["actionDelete"] = "photo_delete?id=" + id };
                    row["commandSender"] = new JsonObject { ["photo"] = new JsonArray(new JsonObject { ["command"] = "EditFotoControlInit", ["param"] = param }) };
                    data.Add(row);
                }
            var o = new JsonObject { ["columns"] = D["columns"]?.DeepClone() ?? new JsonArray(), ["data"] = data };
            return Srv.Ok(new XElement("JSON", new XCData(o.ToJsonString(Json))));
        }

        // The row named by aux_p id=<row>, or null.
        static string Row(Ctx ctx)
        {
            var id = Srv.SplitPairs(ctx["aux_p"]).GetValueOrDefault("id");
            return Rows.Any(r => (string)r["id"] == id) ? id : null;
        }

        static IResult Save(Ctx ctx)
        {
            var id = Row(ctx);
            if (id == null) return Srv.Error(11, $"no row '{ctx["aux_p"]}'");
            var file = ctx.Http.Request.HasFormContentType ? ctx.Http.Request.Form.Files.FirstOrDefault() : null;
            if (file == null || file.Length == 0) return Srv.Error(21, "no photo was sent");
            var ms = new MemoryStream();
            file.CopyTo(ms);
            var p = new Pic { Name = Path.GetFileName(file.FileName), Data = ms.ToArray() };
            p.Kind = Kind(p.Data);
            if (p.Kind == null) return Srv.Error(22, $"{p.Name} is not a PNG or JPEG image");
            var ext = Path.GetExtension(p.Name).ToLowerInvariant();
            if ((ext == ".png") != (p.Kind == "PNG") || (ext is ".jpg" or ".jpeg") != (p.Kind == "JPEG"))
                return Srv.Error(23, $"{p.Name}: the name does not match its content ({p.Kind})");
            (p.Width, p.Height) = Size(p.Data, p.Kind);
            lock (Stored) { p.Version = ++version; Stored[id] = p; }
            Console.WriteLine($"photo of {id}: {p.Name} {p.Width}x{p.Height}");
            return Srv.Ok(new XElement("result", $"ALERT=Photo saved: {p.Width}x{p.Height}"));
        }

        static IResult Delete(Ctx ctx)
        {
            var id = Row(ctx);
            if (id == null) return Srv.Error(11, $"no row '{ctx["aux_p"]}'");
            lock (Stored) if (!Stored.Remove(id)) return Srv.Error(24, "there is no photo to delete");
            return Srv.Ok(new XElement("result", "ALERT=Photo deleted"));
        }

        static string Kind(byte[] d) =>
            d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' ? "PNG" : d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8 ? "JPEG" : null;

        static int Be(byte[] d, int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | d[i + k]; return v; }

        // PNG: the IHDR chunk; JPEG: the first start-of-frame marker.
        static (int, int) Size(byte[] d, string kind)
        {
            if (kind == "PNG") return (Be(d, 16, 4), Be(d, 20, 4));
            for (int i = 2; i + 9 < d.Length && d[i] == 0xFF; i += 2 + Be(d, i + 2, 2))
                if (d[i + 1] >= 0xC0 && d[i + 1] <= 0xCF && d[i + 1] != 0xC4 && d[i + 1] != 0xC8 && d[i + 1] != 0xCC)
                    return (Be(d, i + 7, 2), Be(d, i + 5, 2));
            return (0, 0);
        }
    }
}
