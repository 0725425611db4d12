// Stand-in for the Mirirel server: the calendar's events (basic-list mode=collection, parameters=data=<base64 {start,end}>)
// and the rows of the control cards (data/calendar.json). Event dates are stored relative to the server's start day.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MirirelStandIn
{
    public static class Calendar
    {
        static JsonObject D;
        static List<(DateTime Day, JsonObject Event)> events = new List<(DateTime, JsonObject)>();
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(WebApplication app)
        {
            D = Srv.Load("calendar.json")?.AsObject() ?? new JsonObject();
            DateTime today = DateTime.Today, month = today.AddDays(1 - today.Day), monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // {"month": m, "day": d}: day d of the m-th month from now; {"week": w, "weekday": 1..7}: that day of the w-th week from now
            events = (D["events"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>().Select(e => (
                e["month"] != null ? month.AddMonths((int)e["month"]).AddDays((int)e["day"] - 1) : monday.AddDays(7 * (int)e["week"] + (int)e["weekday"] - 1), e))
                .OrderBy(x => x.Item1).ThenBy(x => (string)x.Item2["time"]).ToList();
            Srv.Collections[(string)D["collection"] ?? "cal_events"] = Range;
            foreach (var card in D["cards"]?.AsObject() ?? new JsonObject()) {
                var row = card.Value.AsObject();
                Srv.Collections[card.Key] = ctx => Rows(new JsonArray(row.DeepClone()));
            }
        }

        // The events in [start, end): {"data":[{"aEvents":[{title, date, time, place}...]}]}.
        static IResult Range(Ctx ctx)
        {
            string data = ctx.Params.GetValueOrDefault("data"), text;
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(data ?? "")); }
            catch (FormatException) { return Srv.Error(20, "calendar: data is not base64"); }
            DateTime? Day(string key) {
                var m = Regex.Match(text, $"['\"]{key}['\"]\\s*:\\s*['\"]([^'\"]*)['\"]");
                return m.Success && DateTime.TryParseExact(m.Groups[1].Value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
            }
            if (Day("start") is not DateTime start || Day("end") is not DateTime end || end <= start)
                return Srv.Error(20, "calendar: data needs {'start':'dd.MM.yyyy','end':'dd.MM.yyyy'}, start before end");
            var list = new JsonArray(events.Where(x => x.Day >= start && x.Day < end).Select(x => (JsonNode)new JsonObject {
                ["title"] = (string)x.Event["title"], ["date"] = x.Day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                ["time"] = (string)x.Event["time"] ?? "", ["place"] = (string)x.Event["place"] ?? ""
            }).ToArray());
            Console.WriteLine($"calendar {ctx.Login}: {start:dd.MM.yyyy}-{end:dd.MM.yyyy}: {list.Count} events");
            return Rows(new JsonArray(new JsonObject { ["aEvents"] = list }));
        }

        static IResult Rows(JsonArray rows)
        {
            var columns = new JsonArray(rows.OfType<JsonObject>().SelectMany(r => r.Select(kv => kv.Key)).Distinct()
                .Select(k => (JsonNode)new JsonObject { ["data"] = k, ["title"] = k, ["detailview"] = true }).ToArray());
            var o = new JsonObject { ["columns"] = columns, ["data"] = rows };
            return Srv.Ok(new XElement("JSON", new XCData(o.ToJsonString(Json))));
        }
    }
}
