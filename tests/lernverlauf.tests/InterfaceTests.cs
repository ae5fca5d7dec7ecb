/*
 * Starts the services stub and then the app with one of the launcher profiles, signs in through
 * the gui endpoint, and checks both the app's answers and the stub's recorded State: learners,
 * requests and logouts. In every test the services are declared before the app, so the app is
 * disposed first. Gui parses each answer as JSON, and IdOf maps the service identifier to the
 * app's local Id, which load, store and sendcandidate need. HoldLesson loads a learner and stores
 * a rating, in the order the lesson pages use. WaitFor polls until a condition holds or a deadline
 * passes, and Connect and Receive drive WebSocket clients on the message port 8002 and the office
 * port 8080.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// The password-grant interfaces DraviNor and Velnovik (/request/interface/gui and
    /// /request/interface/login), each started by the launcher with its profile's config from
    /// stubs/launcher/config, against stubs/services; and the interface message channel (8002) and
    /// Velnovik's WebSocket (8080).
    /// </summary>
    [Collection("own app")]
    public class InterfaceTests
    {
        /// <summary>
        /// A function string for Gui: user and pass ride along as further query parameters after
        /// function=login.
        /// </summary>
        private const string SignIn = "login&user=mlehrer&pass=geheim123";

        private static AppProcess StartProfile(string profile)
        {
            return AppProcess.Start("--config", Path.Combine(AppProcess.RepositoryPath(), "stubs", "launcher", "config", profile + ".xml"));
        }

        /// <summary>
        /// The function is put into the query unescaped, so it may carry further &amp;key=value
        /// pairs, as in "candidatedetail&amp;id=5"; answers can be a bool, array, object, string or
        /// null.
        /// </summary>
        private static JToken Gui(AppProcess app, string function)
        {
            return JToken.Parse(app.Get("/request/interface/gui?function=" + function));
        }

        private static int IdOf(AppProcess app, string identifier)
        {
            // First throws when no listed learner has that identifier; the local Id differs from
            // the identifier that the service uses.
            return (int)((JArray)Gui(app, "candidatelist")).First(c => (string)c["Identifier"] == identifier)["Id"];
        }

        /// <summary>Holds a lesson with one rating for the learner, as the lesson pages do.</summary>
        private static void HoldLesson(AppProcess app, int id, string examinationClass = "B")
        {
            app.Get("/request/persistance/load?candidateId=" + id + "&examinationClass=" + examinationClass);
            // Stores rating value 2 for fahraufgabe task 1; the DraviNor test later finds that "2"
            // as bewertung at the service.
            Assert.Equal("true", app.Post("/request/persistance/store", "candidateId=" + id + "&dataField=ratingfinish&dataKey=fahraufgabe&dataId=1&value=2"));
        }

        private static JObject Learner(ServicesProcess services, int identifier)
        {
            // First throws when the stub has no learner with that id.
            return (JObject)services.State["fahrschueler"].First(x => (int)x["id"] == identifier);
        }

        private static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            // The condition is checked before any sleep, so a condition that already holds returns
            // at once; with 30 seconds and 200 ms steps that is about 150 polls.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "waited in vain for " + what);
                Thread.Sleep(200);
            }
        }

        private static ClientWebSocket Connect(AppProcess app, int port)
        {
            // The count is taken before connecting, so log lines of earlier clients cannot satisfy
            // the wait; only a new line does.
            var count = app.Output.Count(l => l.Contains("[websocket] client connected"));
            var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait();
            WaitFor(() => app.Output.Count(l => l.Contains("[websocket] client connected")) > count, "the app to take the client on " + port);
            Thread.Sleep(200);
            return socket;
        }

        /// <summary>The next text message, or null when none comes in time (the socket is then aborted).</summary>
        private static string Receive(ClientWebSocket socket, int seconds = 30)
        {
            // A single ReceiveAsync reads at most 4096 bytes and EndOfMessage is not checked, so
            // messages are expected to fit in one read.
            var buffer = new byte[4096];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            try
            {
                var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token).GetAwaiter().GetResult();
                return Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
            catch (OperationCanceledException)
            {
                // Null means nothing came in time; the latest-client test uses this with 2 seconds
                // to show that a client gets nothing.
                return null;
            }
        }

        [Fact]
        public void DraviNorSignsInListsDetailsSendsAndSignsOut()
        {
            using var services = new ServicesProcess();
            using var app = StartProfile("dravinor");
            // The launcher has already opened the profile's interface page when the app starts.
            Assert.Contains(app.Output, l => l.Contains("WebView http://127.0.0.1:8001/html/interface/schueler_dravinor.html: HTTP 200"));
            var page = app.Get("/html/interface/schueler_dravinor.html");
            Assert.Contains("name=\"pass\"", page);
            Assert.Contains("lernverlauf.signInForm(", page);
            Assert.Contains("signInForm:", app.Get("/request/asset?type=js"));

            Assert.False((bool)Gui(app, "checklogin"));
            // Here the credentials go in the form body of a POST; elsewhere they go in the query
            // through SignIn.
            Assert.True((bool)JToken.Parse(app.Post("/request/interface/gui?function=login", "user=mlehrer&pass=geheim123")));
            Assert.True((bool)Gui(app, "checklogin"));
            var examiner = JObject.Parse(app.Get("/request/persistance/currentexaminer"));
            Assert.Equal("7 Maria Lehrer", examiner["Id"] + " " + examiner["PreName"] + " " + examiner["SurName"]);

            // OrderBy makes the check independent of the service's order; assigned=1 narrows the
            // list to 101 and 102.
            Assert.Equal(new[] { "101", "102", "103" }, ((JArray)Gui(app, "candidatelist")).Select(c => (string)c["Identifier"]).OrderBy(x => x));
            Assert.Equal(new[] { "101", "102" }, ((JArray)Gui(app, "candidatelist&assigned=1")).Select(c => (string)c["Identifier"]).OrderBy(x => x));

            var id = IdOf(app, "102");
            // The detail shows SyncState 2 before the send; after sendcandidate the record shows
            // 1.
            Assert.Equal(2, (int)Gui(app, "candidatedetail&id=" + id)["SyncState"]);
            HoldLesson(app, id, "B197");
            Gui(app, "sendcandidate&id=" + id);
            // The service keeps one lesson of class B197, and its data entry's Value is itself a
            // JSON string that needs a second parse.
            var lernstand = Learner(services, 102)["lernstand"];
            Assert.Single((JArray)lernstand["Fahrstunden"]);
            Assert.Equal("B197", (string)lernstand["Fahrstunden"][0]["Klasse"]);
            var data = JObject.Parse((string)lernstand["Beurteilungen"].Single(b => (string)b["Key"] == "data")["Value"]);
            Assert.Equal("2", (string)data["schueler_fahraufgabebeurteilung_fahrtechnischerabschluss"].Single()["bewertung"]);
            Assert.Equal(1, (int)JObject.Parse(app.Get("/request/persistance/candidate?candidateId=" + id))["SyncState"]);

            Gui(app, "logout");
            Assert.False((bool)Gui(app, "checklogin"));
            // Logout is passed on to the service: exactly one logout of kind "logout" is recorded.
            Assert.Equal("logout", (string)services.State["logouts"].Single()["kind"]);
        }

        [Fact]
        public void DraviNorRefusesBadSignInsAndKeepsALearnersClassesApart()
        {
            using var services = new ServicesProcess();
            using var app = StartProfile("dravinor");
            // a wrong password, and the plain login job, which has no user and password
            Assert.False((bool)Gui(app, "login&user=mlehrer&pass=falsch"));
            app.Get("/request/interface/login");
            Assert.False((bool)Gui(app, "checklogin"));
            Assert.Equal(2, services.State["requests"].Count(r => (string)r["path"] == "/connect/token" && (int)r["status"] == 400));
            // signed out, the list is the local one: nothing is fetched
            Assert.Empty((JArray)Gui(app, "candidatelist"));
            Assert.DoesNotContain(services.State["requests"], r => ((string)r["path"]).StartsWith("/api/"));

            // a learner of two classes at the service (made there with the instructor's token)
            var token = JObject.Parse(services.Http.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = "mlehrer", ["password"] = "geheim123", ["client_id"] = "lernverlauf", ["client_secret"] = "lernverlauf-secret"
            })).Result.Content.ReadAsStringAsync().Result)["access_token"];
            // Creates a learner of classes B and B197 at the service.
            var create = new HttpRequestMessage(HttpMethod.Put, "/api/fahrschueler")
            {
                Content = new StringContent("{\"name\":\"Kurz\",\"vorname\":\"Ida\",\"geburtstag\":\"2006-05-06\",\"klassen\":[\"B\",\"B197\"]}", Encoding.UTF8, "application/json")
            };
            create.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token);
            Assert.True(services.Http.SendAsync(create).Result.IsSuccessStatusCode);

            Assert.True((bool)Gui(app, SignIn));
            var learner = ((JArray)Gui(app, "candidatelist")).Single(c => (string)c["SurName"] == "Kurz");
            Assert.Equal("B,B197", (string)learner["Classes"]);
            // The two classes become the string "B,B197" and the ExaminationClasses ids 5 and 18.
            Assert.Equal(new[] { 5, 18 }, learner["ExaminationClasses"].Select(c => (int)c["Id"]).OrderBy(x => x));

            // signed out, the assigned filter falls back to learners assigned to no one
            Gui(app, "logout");
            // After logout the assigned filter returns only 103, the learner assigned to no one.
            Assert.Equal(new[] { "103" }, ((JArray)Gui(app, "candidatelist&assigned=1")).Select(c => (string)c["Identifier"]));
        }

        [Fact]
        public void DraviNorMergesTheServicesDataAndUploadsWhatWaitedForTheSignIn()
        {
            using var services = new ServicesProcess();
            string start;
            // The first app is disposed before the second starts, while the services keep the data
            // it sent.
            using (var first = StartProfile("dravinor"))
            {
                Assert.True((bool)Gui(first, SignIn));
                var id = IdOf(first, "101");
                HoldLesson(first, id);
                Gui(first, "sendcandidate&id=" + id);
                start = (string)JObject.Parse(first.Get("/request/persistance/candidate?candidateId=" + id))["Sessions"].Single()["StartTime"];
            }

            // another tablet: the detail brings the lesson held on the first one
            using var app = StartProfile("dravinor");
            Assert.True((bool)Gui(app, SignIn));
            // The second app's detail fetches from the service the session held on the first one,
            // with the same StartTime.
            var sessions = Gui(app, "candidatedetail&id=" + IdOf(app, "101"))["Sessions"];
            Assert.Equal(start, (string)sessions.Single()["StartTime"]);

            // sent while signed out: it waits, and the upload timer sends it once signed in again
            var other = IdOf(app, "103");
            Gui(app, "logout");
            HoldLesson(app, other);
            Gui(app, "sendcandidate&id=" + other);
            // A send while signed out leaves SyncState at -1.
            Assert.Equal(-1, (int)JObject.Parse(app.Get("/request/persistance/candidate?candidateId=" + other))["SyncState"]);
            // Gives the upload timer time to run; the learning state staying null proves the
            // upload waits for the sign-in.
            Thread.Sleep(6000);
            Assert.Equal(JTokenType.Null, Learner(services, 103)["lernstand"].Type);
            Assert.True((bool)Gui(app, SignIn));
            WaitFor(() => Learner(services, 103)["lernstand"].Type == JTokenType.Object, "the upload of learner 103");
            Assert.Single((JArray)Learner(services, 103)["lernstand"]["Fahrstunden"]);
        }

        [Fact]
        public void DraviNorMergeKeepsEachRatingWithItsOwnLearningState()
        {
            using var services = new ServicesProcess();
            using var app = StartProfile("dravinor");
            Assert.True((bool)Gui(app, SignIn));
            var id = IdOf(app, "101");
            HoldLesson(app, id);

            // another tablet's lesson at the service: two learning states, numbered 1 and 2, with a rating each
            JObject Row(string rowId, string zeit, params (string, string)[] fields)
            {
                var row = new JObject { ["id"] = rowId, ["schueler_id"] = "1", ["klasse_id"] = "5", ["zeit"] = zeit };
                foreach (var (key, value) in fields)
                    row[key] = value;
                return row;
            }
            // One lesson with two learning states ten minutes apart; each rating points through
            // lernstand_id to the state with the same zeit.
            var data = new JObject
            {
                ["schueler_fahrstunden"] = new JArray(new JObject { ["id"] = "1", ["schueler_id"] = "1", ["klasse_id"] = "5", ["start"] = "2024-03-01 10:00:00", ["ende"] = "2024-03-01 11:00:00" }),
                ["schueler_fahraufgabebeurteilung_lernstand"] = new JArray(
                    Row("1", "2024-03-01 10:10:00", ("fahrstunde_id", "1"), ("abgeschlossen", "0")),
                    Row("2", "2024-03-01 10:20:00", ("fahrstunde_id", "1"), ("abgeschlossen", "0"))),
                ["schueler_fahraufgabebeurteilung_fahrtechnischerabschluss"] = new JArray(
                    Row("1", "2024-03-01 10:10:00", ("lernstand_id", "1"), ("fahrtechnischerabschluss_id", "1"), ("bewertung", "1")),
                    Row("2", "2024-03-01 10:20:00", ("lernstand_id", "2"), ("fahrtechnischerabschluss_id", "1"), ("bewertung", "2")))
            };
            var token = JObject.Parse(services.Http.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = "mlehrer", ["password"] = "geheim123", ["client_id"] = "lernverlauf", ["client_secret"] = "lernverlauf-secret"
            })).Result.Content.ReadAsStringAsync().Result)["access_token"];
            // The learning state is sent as the form field lernstand, with the data serialized to
            // a string inside Beurteilungen.
            var put = new HttpRequestMessage(HttpMethod.Put, "/api/fahrschueler/101")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["lernstand"] = new JObject { ["Beurteilungen"] = new JArray(new JObject { ["Key"] = "data", ["Value"] = data.ToString() }) }.ToString()
                })
            };
            put.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token);
            Assert.True(services.Http.SendAsync(put).Result.IsSuccessStatusCode);

            // merged in by the detail, and sent back with this tablet's lesson
            Assert.Equal(2, ((JArray)Gui(app, "candidatedetail&id=" + id)["Sessions"]).Count);
            Gui(app, "sendcandidate&id=" + id);
            var sent = JObject.Parse((string)Learner(services, 101)["lernstand"]["Beurteilungen"].Single(b => (string)b["Key"] == "data")["Value"]);
            // Only the rows of the service's lesson, picked by their zeit prefix.
            var ratings = sent["schueler_fahraufgabebeurteilung_fahrtechnischerabschluss"].Where(r => ((string)r["zeit"]).StartsWith("2024-03-01")).ToList();
            Assert.Equal(2, ratings.Count);
            // This holds only if each lernstand_id still points at the state it had at the
            // service: the rating with the later zeit must link to the state with the later zeit.
            foreach (var rating in ratings)
                Assert.Equal((string)rating["zeit"], (string)sent["schueler_fahraufgabebeurteilung_lernstand"].Single(l => (string)l["id"] == (string)rating["lernstand_id"])["zeit"]);
        }

        [Fact]
        public void VelnovikSignsInListsCreatesSendsAndTellsItsClients()
        {
            using var services = new ServicesProcess();
            using var app = StartProfile("velnovik");
            Assert.Contains(app.Output, l => l.Contains("WebView http://127.0.0.1:8001/html/interface/schueler_velnovik.html: HTTP 200"));
            Assert.Contains("lernverlauf.signInForm(", app.Get("/html/interface/schueler_velnovik.html"));
            // Both clients connect before sign-in, so no message is missed.
            using var messages = Connect(app, 8002);
            using var office = Connect(app, 8080);

            Assert.False((bool)Gui(app, "checklogin"));
            Assert.True((bool)Gui(app, SignIn));
            // The interface type is "rest" while signed in and null after logout.
            Assert.Equal("rest", (string)Gui(app, "interfacetype"));
            var examiner = JObject.Parse(app.Get("/request/persistance/currentexaminer"));
            Assert.Equal("7 Maria Lehrer", examiner["Id"] + " " + examiner["PreName"] + " " + examiner["SurName"]);
            Assert.Equal(new[] { "101", "102", "103" }, ((JArray)Gui(app, "candidatelist")).Select(c => (string)c["Identifier"]).OrderBy(x => x));

            // createcandidate answers 1, and the service gets learner 104 with fahrlehrerId 7, the
            // signed-in examiner's id.
            Assert.Equal(1, (int)Gui(app, "createcandidate&PreName=Tim&SurName=Neu&Birthday=2006-02-01"));
            var made = Learner(services, 104);
            Assert.Equal("Tim Neu 2006-02-01 7", made["vorname"] + " " + made["name"] + " " + made["geburtstag"] + " " + made["fahrlehrerId"]);
            Assert.Contains((JArray)Gui(app, "candidatelist"), c => (string)c["Identifier"] == "104" && (string)c["SurName"] == "Neu");

            var id = IdOf(app, "101");
            Gui(app, "candidatedetail&id=" + id);
            HoldLesson(app, id);
            Gui(app, "sendcandidate&id=" + id);
            // The message channel announces "uploaded|" followed by the local id.
            Assert.Equal("uploaded|" + id, Receive(messages));
            var lernstand = Learner(services, 101)["lernstand"];
            // Velnovik's learning state uses lowercase keys (fahrstunden, beurteilungen, key,
            // value), unlike DraviNor's.
            Assert.Single((JArray)lernstand["fahrstunden"]);
            Assert.Empty((JArray)lernstand["lernbereiche"]);
            Assert.Contains("schueler_fahraufgabebeurteilung_fahrtechnischerabschluss", (string)lernstand["beurteilungen"].Single(b => (string)b["key"] == "data")["value"]);
            // SyncState may reach 1 after the message, so it is polled.
            WaitFor(() => (int)JObject.Parse(app.Get("/request/persistance/candidate?candidateId=" + id))["SyncState"] == 1, "transfer state 1");

            // a lesson closed on the lesson page is sent by the upload timer (Velnovik keeps every learner in class B)
            var other = IdOf(app, "102");
            app.Get("/request/persistance/load?candidateId=" + other + "&examinationClass=B");
            // Closing the session with nodata=1 after a load leads to an upload without any
            // sendcandidate.
            app.Post("/request/persistance/closesession", "id=" + other + "&examinationClass=B&nodata=1");
            Assert.Equal("uploaded|" + other, Receive(messages));
            Assert.Single((JArray)Learner(services, 102)["lernstand"]["fahrstunden"]);

            Gui(app, "logout");
            // Logout is told to the office client on 8080.
            Assert.Equal("logout", Receive(office));
            Assert.False((bool)Gui(app, "checklogin"));
            Assert.Equal(JTokenType.Null, Gui(app, "interfacetype").Type);
            Assert.Equal("logout", (string)services.State["logouts"].Single()["kind"]);
        }

        [Fact]
        public void VelnovikStaysSignedInAcrossARestartAndStillUploads()
        {
            using var services = new ServicesProcess();
            var home = AppProcess.NewHome();
            var config = Path.Combine(AppProcess.RepositoryPath(), "stubs", "launcher", "config", "velnovik.xml");
            try
            {
                // The first app signs in and fetches the list, then is disposed; the second start
                // in the same home is already signed in.
                using (var first = AppProcess.StartIn(home, "--config", config))
                {
                    Assert.True((bool)Gui(first, SignIn));
                    Gui(first, "candidatelist");
                }
                using var app = AppProcess.StartIn(home, "--config", config);
                Assert.True((bool)Gui(app, "checklogin"));
                Assert.Equal("rest", (string)Gui(app, "interfacetype"));
                // a lesson closed on the lesson page is still sent by the upload timer
                var id = IdOf(app, "103");
                HoldLesson(app, id);
                app.Post("/request/persistance/closesession", "id=" + id + "&examinationClass=B&nodata=1");
                WaitFor(() => Learner(services, 103)["lernstand"].Type == JTokenType.Object, "the upload of learner 103");
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void VelnovikSendsARefusedUploadAgainAfterTheNextSignIn()
        {
            // access tokens that live 8 seconds
            var seed = Path.Combine(Path.GetTempPath(), "lernverlauf-seed-" + Guid.NewGuid().ToString("N") + ".json");
            // The tokens' lifetime drops from 3600 to 8 seconds; the Contains check makes the test
            // fail here if the seed's text no longer matches the replace.
            var text = File.ReadAllText(Path.Combine(ServicesProcess.Folder, "seed.json")).Replace("\"access_token_lifetime\": 3600", "\"access_token_lifetime\": 8");
            Assert.Contains("\"access_token_lifetime\": 8", text);
            File.WriteAllText(seed, text);
            try
            {
                using var services = new ServicesProcess(seed);
                using var app = StartProfile("velnovik");
                Assert.True((bool)Gui(app, SignIn));
                var id = IdOf(app, "103");
                // 9 seconds is more than the 8-second lifetime, so the token has expired before
                // the send.
                Thread.Sleep(9000);
                HoldLesson(app, id);
                Gui(app, "sendcandidate&id=" + id);
                // the upload is refused (401) and tried once more as the same request
                Func<IEnumerable<JToken>> uploads = () => services.State["requests"].Where(r => ((string)r["path"]).EndsWith("/lernstand"));
                WaitFor(() => uploads().Count() >= 2, "the upload and its retry");
                Assert.All(uploads(), r => Assert.Equal("PUT 401", r["method"] + " " + r["status"]));
                // it waits, and the upload timer sends it once signed in again
                WaitFor(() => (int)JObject.Parse(app.Get("/request/persistance/candidate?candidateId=" + id))["SyncState"] == -1, "transfer state -1");
                Assert.True((bool)Gui(app, SignIn));
                WaitFor(() => Learner(services, 103)["lernstand"].Type == JTokenType.Object, "the upload of learner 103");
            }
            finally
            {
                File.Delete(seed);
            }
        }

        [Fact]
        public void MessagesGoToTheLatestClientOnly()
        {
            using var services = new ServicesProcess();
            using var app = StartProfile("velnovik");
            using var earlier = Connect(app, 8002);
            // Two clients on the same port; only the later one gets the message, and the earlier
            // gets nothing within 2 seconds.
            using var latest = Connect(app, 8002);
            Assert.True((bool)Gui(app, SignIn));
            var id = IdOf(app, "103");
            HoldLesson(app, id);
            Gui(app, "sendcandidate&id=" + id);
            Assert.Equal("uploaded|" + id, Receive(latest));
            Assert.Null(Receive(earlier, 2));
        }

        [Fact]
        public void MessageChannelTakesNoClientFromTheNetwork()
        {
            using var app = StartProfile("velnovik");
            // this machine's network address, as another host reaches it
            var address = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            using var stranger = new ClientWebSocket();
            Assert.ThrowsAny<Exception>(() => stranger.ConnectAsync(new Uri("ws://" + address + ":8002/"), CancellationToken.None).Wait());
            using var gui = Connect(app, 8002);
        }

        [Fact]
        public void VelnovikForAnOfficeAppSchoolTellsItInsteadOfUploading()
        {
            // a school whose service hands learners over through the office app ("phoenix")
            var seed = Path.Combine(Path.GetTempPath(), "lernverlauf-seed-" + Guid.NewGuid().ToString("N") + ".json");
            // Switches the school's interface_type from rest to phoenix; the Contains check
            // catches a replace that matched nothing.
            var text = File.ReadAllText(Path.Combine(ServicesProcess.Folder, "seed.json")).Replace("\"interface_type\": \"rest\"", "\"interface_type\": \"phoenix\"");
            Assert.Contains("phoenix", text);
            File.WriteAllText(seed, text);
            try
            {
                using var services = new ServicesProcess(seed);
                using var app = StartProfile("velnovik");
                using var office = Connect(app, 8080);

                Assert.True((bool)Gui(app, SignIn));
                // Sign-in sends "login" to the office client.
                Assert.Equal("login", Receive(office));
                Assert.Equal("phoenix", (string)Gui(app, "interfacetype"));
                // the learners come from the office app, not from the service
                Assert.Empty((JArray)Gui(app, "candidatelist"));
                // The send only tells the office client "finished"; no /api/ request reaches the
                // service.
                Gui(app, "sendcandidate&id=1");
                Assert.Equal("finished", Receive(office));
                Assert.DoesNotContain(services.State["requests"], r => ((string)r["path"]).StartsWith("/api/"));
            }
            finally
            {
                File.Delete(seed);
            }
        }
    }
}
