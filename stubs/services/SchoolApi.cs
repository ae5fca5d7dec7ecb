// Stand-in for the online driving-school service's REST API under the app's "baseurl" (here
// /api): the learners ("fahrschueler") and instructors ("fahrlehrer") as DraviNorInterface and
// VelnovikInterface call them. Written from the app's callers, not from any real service. Every
// call needs a valid bearer access token from the token endpoint (401 without one).
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace services
{
    static class SchoolApi
    {
        public static void Map(WebApplication app, Store store, Tokens tokens)
        {
            var api = app.MapGroup("/api");

            // The learners of the school; "istZugeordnet" tells whether the caller teaches them.
            api.MapGet("/fahrschueler", (HttpContext ctx) =>
            {
                var caller = tokens.Caller(ctx, out _);
                if (caller == null)
                    return Unauthorized();
                lock (store.Lock)
                    return Results.Json(new JsonArray(store.Learners.Select(x => (JsonNode)store.LearnerView(x, (int)caller["id"])).ToArray()));
            });

            // Creates a learner from a JSON body {name, vorname, geburtstag}, assigned to the caller;
            // the app looks for "status":true in the answer.
            api.MapPut("/fahrschueler", async (HttpContext ctx) =>
            {
                var caller = tokens.Caller(ctx, out _);
                if (caller == null)
                    return Unauthorized();
                var body = await ReadJsonObject(ctx);
                string name = (string)body?["name"], vorname = (string)body?["vorname"], geburtstag = (string)body?["geburtstag"];
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(vorname)
                    || !DateTime.TryParse(geburtstag, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    return Results.Json(new JsonObject { ["status"] = false, ["error"] = "name, vorname and geburtstag (a date) are needed" }, statusCode: 400);
                lock (store.Lock)
                {
                    var id = store.Learners.Select(x => (int)x["id"]).DefaultIfEmpty(0).Max() + 1;
                    store.Learners.Add(new JsonObject
                    {
                        ["id"] = id, ["name"] = name, ["vorname"] = vorname, ["geburtstag"] = geburtstag,
                        ["klassen"] = body["klassen"] is JsonArray classes ? classes.DeepClone() : new JsonArray(),
                        ["fahrlehrerId"] = (int)caller["id"], ["lernstand"] = null
                    });
                    return Results.Json(new JsonObject { ["status"] = true, ["id"] = id });
                }
            });

            api.MapGet("/fahrschueler/{id}", (HttpContext ctx, string id) =>
            {
                var caller = tokens.Caller(ctx, out _);
                if (caller == null)
                    return Unauthorized();
                lock (store.Lock)
                {
                    var learner = store.Learner(id);
                    return learner == null ? NotFound(id) : Results.Json(store.LearnerView(learner, (int)caller["id"]));
                }
            });

            // DraviNorInterface: the learning state as the form field "lernstand" (JSON text).
            api.MapPut("/fahrschueler/{id}", async (HttpContext ctx, string id) =>
            {
                if (tokens.Caller(ctx, out _) == null)
                    return Unauthorized();
                string text = ctx.Request.HasFormContentType ? (string)(await ctx.Request.ReadFormAsync())["lernstand"] : null;
                return StoreLernstand(store, id, text);
            });

            // VelnovikInterface: the learning state as a JSON body.
            api.MapPut("/fahrschueler/{id}/lernstand", async (HttpContext ctx, string id) =>
            {
                if (tokens.Caller(ctx, out _) == null)
                    return Unauthorized();
                return StoreLernstand(store, id, await ReadBody(ctx));
            });

            // The school's instructors; "is_logged_in_driving_instructor" marks the caller.
            api.MapGet("/fahrlehrer", (HttpContext ctx) =>
            {
                var caller = tokens.Caller(ctx, out _);
                if (caller == null)
                    return Unauthorized();
                lock (store.Lock)
                    return Results.Json(new JsonArray(store.Instructors.Select(x => (JsonNode)new JsonObject
                    {
                        ["id"] = (int)x["id"], ["name"] = (string)x["nachname"], ["vorname"] = (string)x["vorname"],
                        ["email"] = (string)x["email"], ["is_logged_in_driving_instructor"] = (int)x["id"] == (int)caller["id"]
                    }).ToArray()));
            });
        }

        private static IResult StoreLernstand(Store store, string id, string text)
        {
            JsonObject lernstand = null;
            try { lernstand = JsonNode.Parse(text ?? "") as JsonObject; }
            catch (JsonException) { }
            if (lernstand == null)
                return Results.Json(new JsonObject { ["status"] = false, ["error"] = "lernstand must be a JSON object" }, statusCode: 400);
            lock (store.Lock)
            {
                var learner = store.Learner(id);
                if (learner == null)
                    return NotFound(id);
                learner["lernstand"] = lernstand;
                learner["lernstandGeaendert"] = DateTime.UtcNow.ToString("o");
                return Results.Json(new JsonObject { ["status"] = true });
            }
        }

        private static IResult Unauthorized() =>
            Results.Json(new JsonObject { ["error"] = "invalid_token", ["error_description"] = "a valid bearer access token is needed" }, statusCode: 401);

        private static IResult NotFound(string id) =>
            Results.Json(new JsonObject { ["status"] = false, ["error"] = "no fahrschueler " + id }, statusCode: 404);

        public static async Task<string> ReadBody(HttpContext ctx)
        {
            using var reader = new System.IO.StreamReader(ctx.Request.Body);
            return await reader.ReadToEndAsync();
        }

        private static async Task<JsonObject> ReadJsonObject(HttpContext ctx)
        {
            try { return JsonNode.Parse(await ReadBody(ctx)) as JsonObject; }
            catch (JsonException) { return null; }
        }
    }
}
