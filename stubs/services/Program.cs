// Stand-in for the outside servers the app talks to: the driving-school service (REST API, token
// endpoint, OpenID Connect provider) and the upload and cloud servers. Written from the app's
// callers, not from any real service. Listens on http://127.0.0.1:8095 unless --urls says otherwise;
// state is seeded from seed.json (or --seed FILE), kept in memory and shown by GET /_state; POST
// /_school/ID moves the instructors to another school.
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace services
{
    static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:8095");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            var store = new Store(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var tokens = new Tokens(store);

            app.Use(async (ctx, next) =>
            {
                // Repeated slashes count as one, as on a usual web server (a "baseurl" ending in "/").
                if (ctx.Request.Path.Value?.Contains("//") == true)
                    ctx.Request.Path = new PathString(Regex.Replace(ctx.Request.Path.Value, "/{2,}", "/"));
                await next();
                if (ctx.Request.Path.StartsWithSegments("/_state"))
                    return;
                Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}");
                lock (store.Lock)
                    store.Requests.Add(new JsonObject
                    {
                        ["method"] = ctx.Request.Method, ["path"] = ctx.Request.Path.Value, ["status"] = ctx.Response.StatusCode,
                        ["time"] = DateTime.UtcNow.ToString("o")
                    });
            });
            // Routing comes after the slash rule above, so the cleaned path is the one matched.
            app.UseRouting();

            // The login server counts as reachable when its root answers HEAD with 200.
            app.MapMethods("/", new[] { "GET", "HEAD" }, () => Results.Text("lernverlauf services stand-in"));
            app.MapGet("/_state", () => Results.Json(store.Snapshot()));
            // Moves the instructors to another school (the FahrschuleId of the tokens issued after).
            app.MapPost("/_school/{id}", (string id) => { lock (store.Lock) store.School["id"] = id; return Results.Text("ok"); });

            SchoolApi.Map(app, store, tokens);
            OAuth.Map(app, store, tokens);
            Uploads.Map(app, store);

            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine("services stand-in listening on " + string.Join(", ", app.Urls) + ", seed " + store.SeedPath + ", uploads in " + store.UploadDir));
            app.Lifetime.ApplicationStopped.Register(() =>
            {
                if (Directory.Exists(store.UploadDir))
                    Directory.Delete(store.UploadDir, true);
            });
            app.Run();
        }
    }
}
