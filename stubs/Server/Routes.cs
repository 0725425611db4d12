// Stand-in for the Mirirel server: the About page's call as the server receives it (aux_p logged and kept per user).
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;

namespace MirirelStandIn
{
    public static class Routes
    {
        // Runs after Feed (by name) and wraps its mobile_mt_about_server action.
        public static void Register(WebApplication app)
        {
            if (!Srv.Actions.TryGetValue("mobile_mt_about_server", out var about)) return;
            Srv.Actions["mobile_mt_about_server"] = ctx => {
                string aux = ctx["aux_p"] ?? "";
                Srv.State(ctx.Login)["about_aux_p"] = aux;
                Console.WriteLine($"about {ctx.Login}: aux_p={aux} data={Srv.SplitPairs(aux).GetValueOrDefault("data")}");
                return about(ctx);
            };
        }
    }
}
