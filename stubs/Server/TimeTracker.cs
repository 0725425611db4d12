// Stand-in for the Mirirel server: the time tracker's service calls (service.xml m=ttget, ttlte, ttlp, ttlt, ttr, tts, tti, ttid)
// over the projects and tasks of data/timetracker.json and each user's entries and running stopwatch, kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MirirelStandIn
{
    public static class TimeTracker
    {
        sealed class Entry { public string Id, Task, Desc; public DateTime From, To; }   // From, To: UTC
        sealed class Progress { public string Id, Task, Desc; public DateTime Start; }
        sealed class Book { public List<Entry> Entries = new List<Entry>(); public Progress Running; }

        static JsonObject D;
        static readonly Dictionary<string, Book> books = new Dictionary<string, Book>();
        static int lastId = 1000;

        public static void Register(WebApplication app)
        {
            D = Srv.Load("timetracker.json")?.AsObject() ?? new JsonObject();
            lock (books) books.Clear();
            Srv.Services["ttget"] = ctx => Locked(ctx, Get);
            Srv.Services["ttlte"] = ctx => Locked(ctx, History);
            Srv.Services["ttlp"] = ctx => Srv.Ok(Projects(ctx.Login).Select(p => new XElement("project",
                new XAttribute("id", (string)p["id"]), new XAttribute("name", (string)p["name"]), new XAttribute("org_name", (string)p["org"] ?? ""))).ToArray());
            Srv.Services["ttlt"] = ctx => {
                var p = Projects(ctx.Login).FirstOrDefault(x => (string)x["id"] == ctx["project_id"]);
                return p == null ? Srv.Error(21, $"no project '{ctx["project_id"]}'") : Srv.Ok(p["tasks"].AsArray().Select(t => new XElement("task",
                    new XAttribute("id", (string)t["id"]), new XAttribute("name", (string)t["name"]), new XAttribute("phase_name", (string)t["phase"] ?? ""))).ToArray());
            };
            Srv.Services["ttr"] = ctx => Locked(ctx, Start);
            Srv.Services["tts"] = ctx => Locked(ctx, Stop);
            Srv.Services["tti"] = ctx => Locked(ctx, Save);
            Srv.Services["ttid"] = ctx => Locked(ctx, (c, b) =>
                b.Entries.RemoveAll(e => e.Id == c["teid"]) > 0 ? Srv.Ok() : Srv.Error(23, $"no time entry '{c["teid"]}'"));
        }

        static IEnumerable<JsonObject> Projects(string login) => (D["projects"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>()
            .Where(p => !(p["users"] is JsonArray u) || u.Any(x => (string)x == login));

        // (project, task) of a task id the user may book on, or nulls.
        static (JsonObject, JsonObject) Task(string login, string id)
        {
            foreach (var p in Projects(login))
                foreach (var t in p["tasks"].AsArray().OfType<JsonObject>())
                    if ((string)t["id"] == id) return (p, t);
            return (null, null);
        }

        // The user's book (first use: the entries of the data file), under the lock.
        static IResult Locked(Ctx ctx, Func<Ctx, Book, IResult> f)
        {
            lock (books) {
                if (!books.TryGetValue(ctx.Login, out var b)) {
                    books[ctx.Login] = b = new Book();
                    foreach (var e in (D["entries"]?[ctx.Login]?.AsArray() ?? new JsonArray()).OfType<JsonObject>()) {
                        var day = DateTime.Today.AddDays((int)e["day"]);
                        b.Entries.Add(new Entry { Id = (string)e["id"], Task = (string)e["task"], Desc = (string)e["desc"] ?? "",
                            From = day.Add(TimeSpan.Parse((string)e["from"])).ToUniversalTime(), To = day.Add(TimeSpan.Parse((string)e["to"])).ToUniversalTime() });
                    }
                }
                return f(ctx, b);
            }
        }

        static string Z(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "Z";

        // A UTC time as the app sends it ("s" format, no zone).
        static DateTime? Utc(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

        static IResult Get(Ctx ctx, Book b)
        {
            var r = b.Running;
            if (r == null) return Srv.Ok();
            var (p, t) = Task(ctx.Login, r.Task);
            return Srv.Ok(new XElement("progress", new XElement("id", r.Id), new XElement("task_id", r.Task),
                new XElement("task_name", (string)t?["name"]), new XElement("project_id", (string)p?["id"]),
                new XElement("project_name", (string)p?["name"]), new XElement("org_name", (string)p?["org"]),
                new XElement("start_date", Z(r.Start)), new XElement("description", r.Desc)));
        }

        // The newest pageDays days with entries before the date (none: all), one <task> per task and day.
        static IResult History(Ctx ctx, Book b)
        {
            var before = string.IsNullOrEmpty(ctx["date"]) ? null : Utc(ctx["date"]);
            if (!string.IsNullOrEmpty(ctx["date"]) && before == null) return Srv.Error(22, $"bad date '{ctx["date"]}'");
            DateTime Day(Entry e) => e.From.ToLocalTime().Date;
            var older = b.Entries.Where(e => before == null || e.From < before).ToList();
            var days = older.Select(Day).Distinct().OrderByDescending(d => d).Take((int?)D["pageDays"] ?? 3).ToList();
            var start = days.Count > 0 ? days.Min() : (before?.ToLocalTime().Date ?? DateTime.Today);
            var content = new List<object> { new XElement("info", new XAttribute("more", older.Any(e => Day(e) < start) ? 1 : 0),
                new XAttribute("start_date", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) };
            foreach (var g in older.Where(e => days.Contains(Day(e))).GroupBy(e => (Day(e), e.Task))
                .OrderByDescending(g => g.Key.Item1).ThenByDescending(g => g.Max(e => e.From))) {
                var (p, t) = Task(ctx.Login, g.Key.Task);
                content.Add(new XElement("task", new XAttribute("id", g.Key.Task), new XElement("name", (string)t?["name"] ?? g.Key.Task),
                    new XElement("project_id", (string)p?["id"]), new XElement("project_name", (string)p?["name"]),
                    g.OrderBy(e => e.From).Select(e => new XElement("time_entry", new XAttribute("id", e.Id), new XAttribute("start_date", Z(e.From)),
                        new XAttribute("end_date", Z(e.To)), new XAttribute("duration", (int)(e.To - e.From).TotalSeconds), e.Desc))));
            }
            return Srv.Ok(content.ToArray());
        }

        // Starts the stopwatch on a task; one still running becomes an entry first.
        static IResult Start(Ctx ctx, Book b)
        {
            if (Task(ctx.Login, ctx["t_id"]).Item2 == null) return Srv.Error(21, $"no task '{ctx["t_id"]}'");
            if (b.Running != null) End(b, b.Running.Desc);
            b.Running = new Progress { Id = "P" + ++lastId, Task = ctx["t_id"], Desc = ctx["tdesc"] ?? "", Start = Now() };
            return Srv.Ok();
        }

        // Stops the stopwatch: start to now becomes an entry with the description.
        static IResult Stop(Ctx ctx, Book b)
        {
            if (b.Running == null) return Srv.Error(24, "no task is running");
            End(b, string.IsNullOrEmpty(ctx["tdesc"]) ? b.Running.Desc : ctx["tdesc"]);
            return Srv.Ok();
        }

        static void End(Book b, string desc)
        {
            b.Entries.Add(new Entry { Id = "E" + ++lastId, Task = b.Running.Task, From = b.Running.Start, To = Now(), Desc = desc });
            b.Running = null;
        }

        // Adds an entry (teid empty) or changes one: task, from, to, description.
        static IResult Save(Ctx ctx, Book b)
        {
            DateTime? from = Utc(ctx["dfrom"]), to = Utc(ctx["dto"]);
            if (Task(ctx.Login, ctx["t_id"]).Item2 == null) return Srv.Error(21, $"no task '{ctx["t_id"]}'");
            if (from == null || to == null || from >= to) return Srv.Error(22, "the start must be before the end");
            var e = string.IsNullOrEmpty(ctx["teid"]) ? null : b.Entries.FirstOrDefault(x => x.Id == ctx["teid"]);
            if (e == null) {
                if (!string.IsNullOrEmpty(ctx["teid"])) return Srv.Error(23, $"no time entry '{ctx["teid"]}'");
                b.Entries.Add(e = new Entry { Id = "E" + ++lastId });
            }
            (e.Task, e.From, e.To, e.Desc) = (ctx["t_id"], from.Value, to.Value, ctx["tdesc"] ?? "");
            return Srv.Ok();
        }

        static DateTime Now() { var n = DateTime.UtcNow; return n.AddTicks(-(n.Ticks % TimeSpan.TicksPerSecond)); }
    }
}
