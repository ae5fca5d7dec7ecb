// Stand-in for the signing side of the driving-school service's token server and OpenID Connect
// provider: one RS256 key made at start, the JWTs it signs, and the bearer check the API makes.
// Written from the app's callers (the claims they read), not from any real service.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;

namespace services
{
    class Tokens
    {
        public const string AccessTokenType = "at+jwt";
        private readonly RSA rsa = RSA.Create(2048);
        private readonly RsaSecurityKey key;
        private readonly SigningCredentials credentials;
        private readonly Store store;

        public Tokens(Store store)
        {
            this.store = store;
            key = new RsaSecurityKey(rsa) { KeyId = Guid.NewGuid().ToString("N") };
            credentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);
        }

        public static string Issuer(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host + ctx.Request.PathBase;

        public static string RandomString() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

        public static string Sha256Base64Url(string text, bool leftHalf = false)
        {
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes(text));
            return Base64UrlEncoder.Encode(leftHalf ? hash.Take(hash.Length / 2).ToArray() : hash);
        }

        public JsonObject Jwks()
        {
            var p = rsa.ExportParameters(false);
            return new JsonObject
            {
                ["keys"] = new JsonArray(new JsonObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = key.KeyId,
                    ["n"] = Base64UrlEncoder.Encode(p.Modulus), ["e"] = Base64UrlEncoder.Encode(p.Exponent)
                })
            };
        }

        private string Sign(string type, Dictionary<string, object> claims)
        {
            var header = new JwtHeader(credentials);
            header["typ"] = type;
            var payload = new JwtPayload();
            foreach (var c in claims)
                payload[c.Key] = c.Value;
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
        }

        /// <summary>The instructor's claims that the app reads: interface_type, id, vorname, nachname
        /// (the password-grant interfaces) and FahrschuleId as a string (the OIDC sign-in).</summary>
        private Dictionary<string, object> UserClaims(JsonObject user) => new Dictionary<string, object>
        {
            ["sub"] = user["id"].ToString(),
            ["id"] = (int)user["id"],
            ["vorname"] = (string)user["vorname"],
            ["nachname"] = (string)user["nachname"],
            ["name"] = (string)user["vorname"] + " " + (string)user["nachname"],
            ["given_name"] = (string)user["vorname"],
            ["family_name"] = (string)user["nachname"],
            ["preferred_username"] = (string)user["username"],
            ["email"] = (string)user["email"],
            ["FahrschuleId"] = store.School["id"].ToString(),
            ["interface_type"] = (string)store.School["interface_type"]
        };

        public JsonObject UserInfo(JsonObject user)
        {
            var info = new JsonObject();
            foreach (var c in UserClaims(user))
                info[c.Key] = JsonValue.Create(c.Value);
            return info;
        }

        /// <summary>Signs an access token (a JWT of type at+jwt) for the user and notes it in the state.
        /// Call under store.Lock.</summary>
        public string AccessToken(HttpContext ctx, JsonObject user, string clientId, string scope, string grantType)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var jti = Guid.NewGuid().ToString("N");
            var claims = UserClaims(user);
            claims["iss"] = Issuer(ctx);
            claims["client_id"] = clientId;
            claims["scope"] = scope ?? "";
            claims["jti"] = jti;
            claims["iat"] = now;
            claims["nbf"] = now;
            claims["exp"] = now + store.AccessTokenLifetime;
            store.Tokens.Add(new JsonObject
            {
                ["jti"] = jti, ["sub"] = user["id"].ToString(), ["grant_type"] = grantType, ["client_id"] = clientId,
                ["issued"] = DateTime.UtcNow.ToString("o"), ["expires"] = DateTimeOffset.FromUnixTimeSeconds(now + store.AccessTokenLifetime).UtcDateTime.ToString("o"), ["revoked"] = false
            });
            return Sign(AccessTokenType, claims);
        }

        public string IdToken(HttpContext ctx, JsonObject user, string clientId, string nonce, string accessToken)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = UserClaims(user);
            claims["iss"] = Issuer(ctx);
            claims["aud"] = clientId;
            claims["iat"] = now;
            claims["auth_time"] = now;
            claims["exp"] = now + store.AccessTokenLifetime;
            claims["at_hash"] = Sha256Base64Url(accessToken, true);
            if (!string.IsNullOrEmpty(nonce))
                claims["nonce"] = nonce;
            return Sign("JWT", claims);
        }

        /// <summary>Checks a token's signature (and, if asked, its type, lifetime and that it was not
        /// revoked); null when it fails.</summary>
        public JwtSecurityToken Validate(string token, string type, bool checkLifetime)
        {
            try
            {
                var parameters = new TokenValidationParameters
                {
                    IssuerSigningKey = key,
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = checkLifetime,
                    ClockSkew = TimeSpan.Zero,
                    ValidTypes = type == null ? null : new[] { type }
                };
                var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
                handler.ValidateToken(token, parameters, out SecurityToken validated);
                var jwt = (JwtSecurityToken)validated;
                lock (store.Lock)
                    if (jwt.Id != null && store.RevokedTokens.Contains(jwt.Id))
                        return null;
                return jwt;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Bearer(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        /// <summary>The instructor whose valid access token the request carries, or null.</summary>
        public JsonObject Caller(HttpContext ctx, out JwtSecurityToken jwt)
        {
            var token = Bearer(ctx);
            jwt = token == null ? null : Validate(token, AccessTokenType, true);
            if (jwt == null)
                return null;
            lock (store.Lock)
                return store.Instructor(int.Parse(jwt.Subject));
        }
    }
}
