// Stand-in for the upload server of TransferServices (upload.php: a database file and a log as a
// multipart form) and the cloud server of CloudServices (cloudupload.php stores a learner's data per
// id and distributor, cloudsearch.php hands it back). Written from the app's callers, not from any
// real service. Served under / and under /obvovik/ (the path the app's fixed URLs use).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace services
{
    static class Uploads
    {
        public static void Map(WebApplication app, Store store)
        {
            foreach (var prefix in new[] { "", "/obvovik" })
            {
                // Files are kept in store.UploadDir and listed in the state; the answer is "ok".
                app.MapPost(prefix + "/upload.php", async (HttpContext ctx) =>
                {
                    if (!ctx.Request.HasFormContentType)
                        return Results.Text("error: multipart form expected", statusCode: 400);
                    var form = await ctx.Request.ReadFormAsync();
                    if (!Authorized(ctx, form["user"], form["pass"], store.UploadAccount))
                        return Results.Text("unauthorized", statusCode: 401);
                    if (form.Files.Count == 0)
                        return Results.Text("error: no file", statusCode: 400);
                    lock (store.Lock)
                    {
                        var number = store.Uploads.Count + 1;
                        var folder = Path.Combine(store.UploadDir, number.ToString("000"));
                        Directory.CreateDirectory(folder);
                        var files = new JsonArray();
                        foreach (var file in form.Files)
                        {
                            var path = Path.Combine(folder, file.Name + "-" + Path.GetFileName(file.FileName ?? "datei"));
                            using (var target = File.Create(path))
                                file.CopyTo(target);
                            files.Add(new JsonObject
                            {
                                ["field"] = file.Name, ["filename"] = file.FileName, ["size"] = file.Length, ["path"] = path,
                                ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant()
                            });
                        }
                        store.Uploads.Add(new JsonObject
                        {
                            ["number"] = number, ["computer"] = (string)form["computer"], ["user"] = (string)form["user"],
                            ["time"] = DateTime.UtcNow.ToString("o"), ["files"] = files
                        });
                    }
                    return Results.Text("ok");
                });

                app.MapPost(prefix + "/cloudupload.php", async (HttpContext ctx) =>
                {
                    if (!ctx.Request.HasFormContentType)
                        return Results.Text("error: form expected", statusCode: 400);
                    var form = await ctx.Request.ReadFormAsync();
                    if (!Authorized(ctx, form["user"], form["pass"], store.CloudAccount))
                        return Results.Text("unauthorized", statusCode: 401);
                    string id = form["id"], distributor = form["distributor"], data = form["data"];
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(distributor) || data == null)
                        return Results.Text("error: id, distributor and data are needed", statusCode: 400);
                    lock (store.Lock)
                        store.Cloud[distributor + "/" + id] = new JsonObject
                        {
                            ["id"] = id, ["distributor"] = distributor, ["data"] = data, ["zeit"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                        };
                    return Results.Text("ok");
                });

                // The stored entry as a JSON object of strings (the app reads its "data"); nothing
                // stored: 404 with an empty body, which the app takes as "no data".
                app.MapGet(prefix + "/cloudsearch.php", (HttpContext ctx) =>
                {
                    var q = ctx.Request.Query;
                    if (!Authorized(ctx, q["user"], q["pass"], store.CloudAccount))
                        return Results.Text("unauthorized", statusCode: 401);
                    lock (store.Lock)
                        return store.Cloud.TryGetValue(q["distributor"] + "/" + q["id"], out var entry)
                            ? Results.Json(entry.DeepClone())
                            : Results.Text("", statusCode: 404);
                });
            }
        }

        /// <summary>The account's credentials as the "user"/"pass" fields, else as a Basic header.</summary>
        private static bool Authorized(HttpContext ctx, string user, string pass, JsonObject account)
        {
            if (user == null)
            {
                string header = ctx.Request.Headers.Authorization;
                if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
                        (user, pass) = (pair[0], pair.Length > 1 ? pair[1] : null);
                    }
                    catch (FormatException) { }
                }
            }
            return user == (string)account["user"] && pass == (string)account["password"];
        }
    }
}
