// Stand-in for what the outside servers keep: the driving school, its instructors and learners (from
// seed.json), the sign-in grants, and what the upload and cloud servers received. Written from the
// app's callers, not from any real service. All state is in memory (uploaded files also go to a temp
// folder) and is guarded by Lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace services
{
    class Grant
    {
        public string ClientId;
        public string RedirectUri;
        public int UserId;
        public string Scope;
        public string Nonce;
        public string CodeChallenge;
        public DateTime Expires;
    }

    class Store
    {
        public readonly object Lock = new object();
        public string SeedPath;
        public string UploadDir = Path.Combine(Path.GetTempPath(), "lernverlauf-services-" + Environment.ProcessId);

        public JsonObject School, Client, UploadAccount, CloudAccount;
        public int AccessTokenLifetime;
        public List<JsonObject> Instructors, Learners;
        public Dictionary<string, Grant> Codes, RefreshTokens;
        public HashSet<string> RevokedTokens;
        public List<JsonObject> Tokens, Logouts, Uploads, Requests;
        public Dictionary<string, JsonObject> Cloud;

        public Store(string seedPath)
        {
            SeedPath = seedPath;
            Reset();
        }

        /// <summary>Loads seed.json anew and forgets everything that arrived since.</summary>
        public void Reset()
        {
            var seed = JsonNode.Parse(File.ReadAllText(SeedPath)).AsObject();
            lock (Lock)
            {
                School = seed["fahrschule"].AsObject().DeepClone().AsObject();
                Client = seed["client"].AsObject().DeepClone().AsObject();
                UploadAccount = seed["upload"].AsObject().DeepClone().AsObject();
                CloudAccount = seed["cloud"].AsObject().DeepClone().AsObject();
                AccessTokenLifetime = (int?)seed["access_token_lifetime"] ?? 3600;
                Instructors = seed["fahrlehrer"].AsArray().Select(x => x.DeepClone().AsObject()).ToList();
                Learners = seed["fahrschueler"].AsArray().Select(x => x.DeepClone().AsObject()).ToList();
                Codes = new Dictionary<string, Grant>();
                RefreshTokens = new Dictionary<string, Grant>();
                RevokedTokens = new HashSet<string>();
                Tokens = new List<JsonObject>();
                Logouts = new List<JsonObject>();
                Uploads = new List<JsonObject>();
                Requests = new List<JsonObject>();
                Cloud = new Dictionary<string, JsonObject>();
                if (Directory.Exists(UploadDir))
                    Directory.Delete(UploadDir, true);
            }
        }

        public JsonObject Instructor(int id) => Instructors.FirstOrDefault(x => (int)x["id"] == id);

        public JsonObject Learner(string id) => Learners.FirstOrDefault(x => x["id"].ToString() == id);

        /// <summary>A learner as the service lists it: the stored fields (without the internal
        /// instructor link), "istZugeordnet" for the asking instructor, and the lesson count.</summary>
        public JsonObject LearnerView(JsonObject learner, int instructorId)
        {
            var view = learner.DeepClone().AsObject();
            view.Remove("fahrlehrerId");
            view["istZugeordnet"] = (int?)learner["fahrlehrerId"] == instructorId;
            var lessons = (learner["lernstand"] as JsonObject)?
                .FirstOrDefault(x => string.Equals(x.Key, "fahrstunden", StringComparison.OrdinalIgnoreCase)).Value as JsonArray;
            view["anzahlfahrstunden"] = lessons?.Count ?? 0;
            return view;
        }

        public bool ClientMatches(string clientId, string clientSecret) =>
            clientId == (string)Client["client_id"] && clientSecret == (string)Client["client_secret"];

        public bool RedirectUriRegistered(string uri) =>
            uri != null && Client["redirect_uris"].AsArray().Any(x => (string)x == uri);

        public JsonObject Snapshot()
        {
            lock (Lock)
            {
                JsonArray List(IEnumerable<JsonNode> items) => new JsonArray(items.Select(x => x.DeepClone()).ToArray());
                return new JsonObject
                {
                    ["fahrschule"] = School.DeepClone(),
                    ["fahrlehrer"] = List(Instructors),
                    ["fahrschueler"] = List(Learners),
                    ["tokens"] = List(Tokens),
                    ["logouts"] = List(Logouts),
                    ["uploads"] = List(Uploads),
                    ["uploadDir"] = UploadDir,
                    ["cloud"] = List(Cloud.Values),
                    ["requests"] = List(Requests)
                };
            }
        }
    }
}
