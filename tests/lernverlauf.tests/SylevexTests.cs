/*
 * Drives the Sylevex interface end to end. Each test starts its own application with the Sylevex
 * config and usually its own services process, then signs in through the browser flow. It checks
 * settings, learner lists and uploads both through the app's requests and through the services'
 * recorded state. The helpers wrap the gui and persistance requests and poll against deadlines,
 * because sign-in, sign-out and uploads finish asynchronously. The tests cover a failed sign-in,
 * sending learners and merging them back, uploads held until a sign-in, and wiping local data when
 * the school id changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// The default interface Sylevex (/request/interface/login and /request/interface/gui), started
    /// by the launcher with stubs/launcher/config/sylevex.xml, against stubs/services: the browser
    /// sign-in (OpenID Connect through the Custom Tab and OidcCallbackActivity) and its school-id
    /// rules, the learner list, detail and upload.
    /// </summary>
    [Collection("own app")]
    public class SylevexTests
    {
        private static readonly string Config = Path.Combine(AppProcess.RepositoryPath(), "stubs", "launcher", "config", "sylevex.xml");

        /// <summary>
        /// The function text is appended unescaped, so callers can add more query parameters after
        /// it, as in candidatelist&amp;assigned=1.
        /// </summary>
        private static JToken Gui(AppProcess app, string function)
        {
            return JToken.Parse(app.Get("/request/interface/gui?function=" + function));
        }

        /// <summary>
        /// Settings come back as JSON string tokens, and the cast yields the plain string. The
        /// waits below treat an empty string as not yet set.
        /// </summary>
        private static string Setting(AppProcess app, string key)
        {
            return (string)JToken.Parse(app.Get("/request/persistance/loadsetting?key=" + key));
        }

        /// <summary>
        /// Polls every 200 ms and fails the test with the given description once the deadline
        /// passes while the condition is still false.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "waited in vain for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>Signs in as the page's button does, and waits until the sign-in has ended
        /// (the signed-in instructor is then the current examiner).</summary>
        private static void SignIn(AppProcess app)
        {
            // The login request only starts the browser flow. The examiner setting fills once the
            // callback has been handled, so it is polled before checklogin is asserted.
            app.Get("/request/interface/login");
            WaitFor(() => Setting(app, "currentexaminer") != "", "the browser sign-in");
            Assert.True((bool)Gui(app, "checklogin"));
        }

        private static void SignOut(AppProcess app)
        {
            Gui(app, "logout");
            // Waits until checklogin reports false, so the steps that follow run signed out.
            WaitFor(() => !(bool)Gui(app, "checklogin"), "the sign-out");
        }

        private static int IdOf(AppProcess app, string identifier)
        {
            // Maps the learner number from the server to the local Id that the persistance
            // requests take; First throws if the number is not in the list.
            return (int)((JArray)Gui(app, "candidatelist")).First(c => (string)c["Identifier"] == identifier)["Id"];
        }

        private static JObject Candidate(AppProcess app, int id)
        {
            return JObject.Parse(app.Get("/request/persistance/candidate?candidateId=" + id));
        }

        /// <summary>Holds a lesson with one rating for the learner, as the lesson pages do.</summary>
        private static void HoldLesson(AppProcess app, int id)
        {
            // Loading with class B opens the lesson before the store. The one rating stored has
            // value 2 for fahraufgabe entry 1, which the send tests find again on the server.
            app.Get("/request/persistance/load?candidateId=" + id + "&examinationClass=B");
            Assert.Equal("true", app.Post("/request/persistance/store", "candidateId=" + id + "&dataField=ratingfinish&dataKey=fahraufgabe&dataId=1&value=2"));
        }

        private static JObject Learner(ServicesProcess services, int identifier)
        {
            // Reads the services state on each call, so it sees uploads made since the last read.
            return (JObject)services.State["fahrschueler"].First(x => (int)x["id"] == identifier);
        }

        [Fact]
        public void SignsInThroughTheBrowserAndOut()
        {
            using var app = AppProcess.Start("--config", Config);
            // With this config the WebView loads the Sylevex page, and the page and the js bundle
            // carry the sign-in call.
            Assert.Contains(app.Output, l => l.Contains("WebView http://127.0.0.1:8001/html/interface/schueler_sylevex.html: HTTP 200"));
            Assert.Contains("lernverlauf.signInButton(", app.Get("/html/interface/schueler_sylevex.html"));
            Assert.Contains("interface/login", app.Get("/request/asset?type=js"));

            // the sign-in server can't be reached: nothing happens
            app.Get("/request/interface/login");
            app.WaitForLog("url not reachable http://127.0.0.1:8095");
            Assert.False((bool)Gui(app, "checklogin"));

            // The services start only after the failed attempt, so the next sign-in reaches the
            // token endpoint.
            using var services = new ServicesProcess();
            SignIn(app);
            app.WaitForLog("browser hands io.identitymodel.native://callback/?code=");
            app.WaitForLog("OidcCallbackActivity created");
            // Single asserts that the sign-in recorded exactly one token, obtained with an
            // authorization code and not revoked yet.
            var token = services.State["tokens"].Single();
            Assert.Equal("authorization_code", (string)token["grant_type"]);
            Assert.False((bool)token["revoked"]);
            var examiner = JObject.Parse(app.Get("/request/persistance/currentexaminer"));
            // The current examiner is the seeded instructor: the id and both names are checked in
            // one string, and oauthuser holds the names alone.
            Assert.Equal("7 Maria Lehrer", examiner["Id"] + " " + examiner["PreName"] + " " + examiner["SurName"]);
            Assert.Equal("Maria Lehrer", Setting(app, "oauthuser"));

            SignOut(app);
            // Sign-out ends the session on the server, revokes that same token and clears the
            // local examiner.
            Assert.Equal("endsession", (string)services.State["logouts"].Single()["kind"]);
            Assert.True((bool)services.State["tokens"].Single()["revoked"]);
            Assert.Equal("", Setting(app, "currentexaminer"));
        }

        [Fact]
        public void QuitsWhenTheSignInBringsNoToken()
        {
            {
                using var services = new ServicesProcess();
                // The settings text carries a client secret that the services reject, so the token
                // request is answered with 401.
                using var app = AppProcess.StartWithSettings("<clientsecret>falsch</clientsecret>", Config);
                app.Get("/request/interface/login");
                app.WaitForLog("task removed: the app quits");
                // The app quits after the rejected token request, and no token is ever recorded.
                Assert.Contains(services.State["requests"], r => (string)r["path"] == "/connect/token" && (int)r["status"] == 401);
                Assert.Empty(services.State["tokens"]);
            }
        }

        [Fact]
        public void ListsDetailsAndSendsLearners()
        {
            using var services = new ServicesProcess();
            using var app = AppProcess.Start("--config", Config);
            // signed out, the list is the local one: nothing is fetched
            Assert.Empty((JArray)Gui(app, "candidatelist"));
            SignIn(app);

            var list = (JArray)Gui(app, "candidatelist");
            // Sorting as strings keeps the check independent of the server's order; the third
            // learner has a different class.
            Assert.Equal(new[] { "101 Jonas Becker B", "102 Lea Schulz B197", "103 Can Yilmaz B" },
                list.Select(c => c["Identifier"] + " " + c["PreName"] + " " + c["SurName"] + " " + c["ExaminationClass"]).OrderBy(x => x));
            // With assigned=1, only two of the three learners are listed.
            Assert.Equal(new[] { "101", "102" }, ((JArray)Gui(app, "candidatelist&assigned=1")).Select(c => (string)c["Identifier"]).OrderBy(x => x));

            var id = IdOf(app, "101");
            HoldLesson(app, id);
            Gui(app, "sendcandidate&id=" + id);
            // After sendcandidate, the server's learning state for 101 holds the lesson. Its start
            // matches the local session, the rating travels inside the "data" entry as a JSON
            // string, and five learning areas are sent.
            var lernstand = Learner(services, 101)["lernstand"];
            var start = (string)Candidate(app, id)["Sessions"].Single()["StartTime"];
            Assert.Equal(start, (string)lernstand["Fahrstunden"].Single()["Start"]);
            var data = JObject.Parse((string)lernstand["Beurteilungen"].Single(b => (string)b["Key"] == "data")["Value"]);
            Assert.Equal("2", (string)data["schueler_fahraufgabebeurteilung_fahrtechnischerabschluss"].Single()["bewertung"]);
            Assert.Equal(5, ((JArray)lernstand["Lernbereiche"]).Count);
            // The states these tests expect are 1 after a send, 2 after a merge from the server,
            // -1 for a send made while signed out, and 3 while a lesson is held.
            Assert.Equal(1, (int)Candidate(app, id)["SyncState"]);

            // the learner gone from this tablet: the list brings it back, the detail merges the lesson in
            Assert.Equal("true", app.Get("/request/persistance/deletecandidate?id=" + id));
            // The list creates the learner again under a new local Id, with no sessions of its own
            // until the detail is fetched.
            var again = IdOf(app, "101");
            Assert.Empty(Candidate(app, again)["Sessions"]);
            var detail = Gui(app, "candidatedetail&id=" + again);
            Assert.Equal(start, (string)detail["Sessions"].Single()["StartTime"]);
            Assert.Equal(2, (int)detail["SyncState"]);
            // merged once: a second detail adds nothing
            Assert.Single(Gui(app, "candidatedetail&id=" + again)["Sessions"]);
        }

        [Fact]
        public void UploadsWhatWaitedForTheSignIn()
        {
            using var services = new ServicesProcess();
            using var app = AppProcess.Start("--config", Config);
            SignIn(app);
            var id = IdOf(app, "103");
            SignOut(app);

            // sent while signed out: it waits, and the upload timer sends it once signed in again
            HoldLesson(app, id);
            Gui(app, "sendcandidate&id=" + id);
            // A send made while signed out only marks the learner -1; nothing reaches the server.
            Assert.Equal(-1, (int)Candidate(app, id)["SyncState"]);
            // Six seconds pass while signed out, and the server must still hold no learning state
            // for 103 afterwards.
            Thread.Sleep(6000);
            Assert.Equal(JTokenType.Null, Learner(services, 103)["lernstand"].Type);
            SignIn(app);
            // Once signed in, the upload happens without another send. The local SyncState is
            // polled on its own, apart from the server's copy.
            WaitFor(() => Learner(services, 103)["lernstand"].Type == JTokenType.Object, "the upload of learner 103");
            Assert.Single((JArray)Learner(services, 103)["lernstand"]["Fahrstunden"]);
            WaitFor(() => (int)Candidate(app, id)["SyncState"] == 1, "the upload to be noted");

            // a lesson closed by the lesson page is uploaded by the timer as well
            var other = IdOf(app, "102");
            HoldLesson(app, other);
            // A held lesson leaves the learner at state 3; closing it with nodata=1 is enough for
            // the upload to follow.
            Assert.Equal(3, (int)Candidate(app, other)["SyncState"]);
            app.Post("/request/persistance/closesession", "id=" + other + "&examinationClass=B&nodata=1");
            WaitFor(() => Learner(services, 102)["lernstand"].Type == JTokenType.Object, "the upload of learner 102");
        }

        [Fact]
        public void KeepsTheDataOfTheSameSchoolAndWipesItForAnother()
        {
            using var services = new ServicesProcess();
            using var app = AppProcess.Start("--config", Config);
            // first sign-in on the tablet: the school is noted, nothing is wiped
            SignIn(app);
            // The first sign-in stores the school id 4711 from the services' seed and keeps the
            // three learners.
            Assert.Equal("4711", Setting(app, "fahrschuleid"));
            Assert.Equal("false", Setting(app, "resetuserentries"));
            Assert.Equal(3, ((JArray)Gui(app, "candidatelist")).Count);

            // the same school again: the learners stay
            SignOut(app);
            SignIn(app);
            Assert.Equal("false", Setting(app, "resetuserentries"));
            // The persistance list reads only local storage, while the gui list fetches from the
            // server when signed in, so a store that was kept or emptied shows here.
            Assert.Equal(3, JArray.Parse(app.Get("/request/persistance/candidatelist")).Count);

            // another school: the local learners and settings are wiped, the new school is noted
            SignOut(app);
            // This endpoint of the services changes the school id handed out at the next sign-in
            // and answers "ok".
            Assert.Equal("ok", services.Http.PostAsync("/_school/4712", null).Result.Content.ReadAsStringAsync().Result);
            SignIn(app);
            Assert.Equal("4712", Setting(app, "fahrschuleid"));
            Assert.Equal("true", Setting(app, "resetuserentries"));
            Assert.Empty(JArray.Parse(app.Get("/request/persistance/candidatelist")));
        }

        [Fact]
        public void NotesTheFirstSchoolIdAfterSignInsWithoutOne()
        {
            // a school whose tokens carry no school id yet
            var seed = Path.Combine(Path.GetTempPath(), "lernverlauf-seed-" + Guid.NewGuid().ToString("N") + ".json");
            var text = File.ReadAllText(Path.Combine(ServicesProcess.Folder, "seed.json")).Replace("\"id\": \"4711\"", "\"id\": \"\"");
            // Fails early if seed.json no longer holds the exact text being replaced, rather than
            // running on with the unchanged id.
            Assert.Contains("\"id\": \"\"", text);
            File.WriteAllText(seed, text);
            try
            {
                using var services = new ServicesProcess(seed);
                using var app = AppProcess.Start("--config", Config);
                SignIn(app);
                // With no school id in the token, an empty id is stored and nothing is wiped.
                Assert.Equal("", Setting(app, "fahrschuleid"));
                Assert.Equal("false", Setting(app, "resetuserentries"));

                // the school gets its id: the local data is wiped once and the id is noted
                SignOut(app);
                Assert.Equal("ok", services.Http.PostAsync("/_school/4711", null).Result.Content.ReadAsStringAsync().Result);
                SignIn(app);
                // Going from no id to 4711 counts as a change: the local data is wiped once, and
                // the gui list fills again from the server.
                Assert.Equal("true", Setting(app, "resetuserentries"));
                Assert.Equal("4711", Setting(app, "fahrschuleid"));
                Assert.Equal(3, ((JArray)Gui(app, "candidatelist")).Count);

                // the same school again: the learners stay
                SignOut(app);
                SignIn(app);
                Assert.Equal("false", Setting(app, "resetuserentries"));
                Assert.Equal(3, JArray.Parse(app.Get("/request/persistance/candidatelist")).Count);
            }
            finally
            {
                File.Delete(seed);
            }
        }
    }
}
