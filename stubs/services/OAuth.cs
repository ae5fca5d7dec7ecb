// Stand-in for the driving-school service's sign-in: the password-grant token endpoint and logout
// that OAuthCredentialAuthentification calls ("tokenurl", "logouturl"), and the OpenID Connect
// provider that OAuthAuthentification reaches through IdentityModel.OidcClient (discovery, keys,
// authorize, token, userinfo, end session). Written from the app's callers, not from any real
// service. The authorize endpoint signs the configured instructor in at once (no login page).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace services
{
    static class OAuth
    {
        public static void Map(WebApplication app, Store store, Tokens tokens)
        {
            app.MapGet("/.well-known/openid-configuration", (HttpContext ctx) =>
            {
                var iss = Tokens.Issuer(ctx);
                return Results.Json(new JsonObject
                {
                    ["issuer"] = iss,
                    ["authorization_endpoint"] = iss + "/connect/authorize",
                    ["token_endpoint"] = iss + "/connect/token",
                    ["userinfo_endpoint"] = iss + "/connect/userinfo",
                    ["end_session_endpoint"] = iss + "/connect/endsession",
                    ["jwks_uri"] = iss + "/.well-known/jwks",
                    ["scopes_supported"] = new JsonArray("openid", "profile", "email", "offline_access"),
                    ["response_types_supported"] = new JsonArray("code"),
                    ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token", "password"),
                    ["subject_types_supported"] = new JsonArray("public"),
                    ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                    ["code_challenge_methods_supported"] = new JsonArray("S256"),
                    ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "client_secret_basic"),
                    ["claims_supported"] = new JsonArray("sub", "name", "given_name", "family_name", "preferred_username", "email",
                        "id", "vorname", "nachname", "FahrschuleId", "interface_type")
                });
            });

            app.MapGet("/.well-known/jwks", () => Results.Json(tokens.Jwks()));

            app.MapGet("/connect/authorize", (HttpContext ctx) =>
            {
                var q = ctx.Request.Query;
                string clientId = q["client_id"], redirectUri = q["redirect_uri"], state = q["state"];
                // Without a known client and a registered redirect_uri the error stays on the page.
                if (clientId != (string)store.Client["client_id"] || !store.RedirectUriRegistered(redirectUri))
                    return Results.Text("unknown client_id or unregistered redirect_uri", statusCode: 400);
                var answer = new Dictionary<string, string>();
                // Unlike OAuth 2.0, where PKCE is optional for a client, this stub turns away
                // every code request without an S256 code_challenge, answering invalid_request to
                // the redirect_uri.
                if (q["response_type"] != "code")
                    answer["error"] = "unsupported_response_type";
                else if (string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256")
                    answer["error"] = "invalid_request";
                else
                {
                    lock (store.Lock)
                    {
                        // The instructor named by login_hint, else the first one of the seed.
                        var user = store.Instructors.FirstOrDefault(x => (string)x["username"] == q["login_hint"] || (string)x["email"] == q["login_hint"])
                            ?? store.Instructors.First();
                        var code = Tokens.RandomString();
                        store.Codes[code] = new Grant
                        {
                            ClientId = clientId, RedirectUri = redirectUri, UserId = (int)user["id"], Scope = q["scope"],
                            Nonce = q["nonce"], CodeChallenge = q["code_challenge"], Expires = DateTime.UtcNow.AddMinutes(5)
                        };
                        answer["code"] = code;
                    }
                }
                if (!string.IsNullOrEmpty(state))
                    answer["state"] = state;
                return Results.Redirect(WithQuery(redirectUri, answer));
            });

            app.MapPost("/connect/token", async (HttpContext ctx) =>
            {
                // The password grant comes as form fields (username) or in the query string (email).
                var p = new Dictionary<string, string>();
                foreach (var kv in ctx.Request.Query)
                    p[kv.Key] = kv.Value;
                if (ctx.Request.HasFormContentType)
                    foreach (var kv in await ctx.Request.ReadFormAsync())
                        p[kv.Key] = kv.Value;
                string Param(string name) => p.TryGetValue(name, out var v) ? v : null;
                var (clientId, clientSecret) = ClientCredentials(ctx, Param("client_id"), Param("client_secret"));
                if (!store.ClientMatches(clientId, clientSecret))
                    return Error("invalid_client", "unknown client or wrong client secret", 401);

                lock (store.Lock)
                {
                    switch (Param("grant_type"))
                    {
                        case "password":
                        {
                            var login = Param("username") ?? Param("email");
                            var user = store.Instructors.FirstOrDefault(x =>
                                login != null && ((string)x["username"] == login || (string)x["email"] == login)
                                && (string)x["password"] == Param("password"));
                            if (user == null)
                                return Error("invalid_grant", "wrong user name or password", 400);
                            return TokenResponse(ctx, store, tokens, user, clientId, Param("scope"), "password", null, false);
                        }
                        case "authorization_code":
                        {
                            var code = Param("code") ?? "";
                            // A code presented a second time is only refused here; the tokens
                            // issued for its first use stay valid, while OAuth 2.0 asks the server
                            // to revoke tokens issued from a code that is used again.
                            if (!store.Codes.Remove(code, out var grant) || grant.Expires < DateTime.UtcNow || grant.ClientId != clientId)
                                return Error("invalid_grant", "unknown, used or expired code", 400);
                            if (grant.RedirectUri != Param("redirect_uri"))
                                return Error("invalid_grant", "redirect_uri differs from the authorize request", 400);
                            if (Param("code_verifier") == null || Tokens.Sha256Base64Url(Param("code_verifier")) != grant.CodeChallenge)
                                return Error("invalid_grant", "code_verifier does not match the code_challenge (S256)", 400);
                            return TokenResponse(ctx, store, tokens, store.Instructor(grant.UserId), clientId, grant.Scope, "authorization_code", grant.Nonce, true);
                        }
                        case "refresh_token":
                        {
                            var refresh = Param("refresh_token") ?? "";
                            if (!store.RefreshTokens.Remove(refresh, out var grant) || grant.ClientId != clientId)
                                return Error("invalid_grant", "unknown or used refresh token", 400);
                            return TokenResponse(ctx, store, tokens, store.Instructor(grant.UserId), clientId, grant.Scope, "refresh_token", null, true);
                        }
                        default:
                            return Error("unsupported_grant_type", "grant_type must be password, authorization_code or refresh_token", 400);
                    }
                }
            });

            app.MapMethods("/connect/userinfo", new[] { "GET", "POST" }, (HttpContext ctx) =>
            {
                var user = tokens.Caller(ctx, out _);
                if (user == null)
                    return Error("invalid_token", "a valid bearer access token is needed", 401);
                return Results.Json(tokens.UserInfo(user));
            });

            // The password-grant interfaces' logout ("logouturl"): revokes the bearer access token.
            app.MapPost("/connect/logout", (HttpContext ctx) =>
            {
                var user = tokens.Caller(ctx, out var jwt);
                if (user == null)
                    return Error("invalid_token", "a valid bearer access token is needed", 401);
                lock (store.Lock)
                {
                    Revoke(store, jwt.Id);
                    store.Logouts.Add(new JsonObject { ["kind"] = "logout", ["sub"] = jwt.Subject, ["jti"] = jwt.Id, ["time"] = DateTime.UtcNow.ToString("o") });
                }
                return Results.Json(new JsonObject { ["status"] = true });
            });

            // OpenID Connect end session: ends the user's session (its refresh tokens and access
            // tokens stop working) and goes back to a registered post_logout_redirect_uri.
            app.MapGet("/connect/endsession", (HttpContext ctx) =>
            {
                var q = ctx.Request.Query;
                string back = q["post_logout_redirect_uri"], hint = q["id_token_hint"];
                if (!string.IsNullOrEmpty(back) && !store.RedirectUriRegistered(back))
                    return Results.Text("unregistered post_logout_redirect_uri", statusCode: 400);
                var idToken = string.IsNullOrEmpty(hint) ? null : tokens.Validate(hint, "JWT", false);
                if (idToken != null)
                    lock (store.Lock)
                    {
                        foreach (var r in store.RefreshTokens.Where(x => x.Value.UserId.ToString() == idToken.Subject).Select(x => x.Key).ToList())
                            store.RefreshTokens.Remove(r);
                        foreach (var t in store.Tokens.Where(x => (string)x["sub"] == idToken.Subject && !(bool)x["revoked"]).ToList())
                            Revoke(store, (string)t["jti"]);
                        store.Logouts.Add(new JsonObject { ["kind"] = "endsession", ["sub"] = idToken.Subject, ["time"] = DateTime.UtcNow.ToString("o") });
                    }
                if (string.IsNullOrEmpty(back))
                    return Results.Text(idToken != null ? "abgemeldet" : "keine Sitzung");
                var answer = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(q["state"]))
                    answer["state"] = q["state"];
                return Results.Redirect(WithQuery(back, answer));
            });
        }

        private static IResult TokenResponse(HttpContext ctx, Store store, Tokens tokens, JsonObject user, string clientId, string scope,
            string grantType, string nonce, bool oidc)
        {
            var access = tokens.AccessToken(ctx, user, clientId, scope, grantType);
            var answer = new JsonObject
            {
                ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = store.AccessTokenLifetime, ["scope"] = scope ?? ""
            };
            if (oidc)
            {
                if ((scope ?? "").Split(' ').Contains("openid"))
                    answer["id_token"] = tokens.IdToken(ctx, user, clientId, nonce, access);
                var refresh = Tokens.RandomString();
                store.RefreshTokens[refresh] = new Grant { ClientId = clientId, UserId = (int)user["id"], Scope = scope };
                answer["refresh_token"] = refresh;
            }
            return Results.Json(answer);
        }

        private static void Revoke(Store store, string jti)
        {
            store.RevokedTokens.Add(jti);
            var entry = store.Tokens.FirstOrDefault(x => (string)x["jti"] == jti);
            if (entry != null)
                entry["revoked"] = true;
        }

        /// <summary>Client credentials from the parameters, else from a Basic header (whose parts
        /// are form-url-encoded); the empty Basic header the app sends with every call counts as none.</summary>
        private static (string, string) ClientCredentials(HttpContext ctx, string id, string secret)
        {
            string header = ctx.Request.Headers.Authorization;
            if (id == null && header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
                    if (pair.Length == 2 && pair[0] != "")
                        return (Uri.UnescapeDataString(pair[0].Replace('+', ' ')), Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
                }
                catch (FormatException) { }
            }
            return (id, secret);
        }

        private static string WithQuery(string uri, Dictionary<string, string> values) => values.Count == 0 ? uri
            : uri + (uri.Contains('?') ? "&" : "?") + string.Join("&", values.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)));

        private static IResult Error(string error, string description, int status) =>
            Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: status);
    }
}
