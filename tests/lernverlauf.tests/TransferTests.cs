/*
 * Drives the running app over HTTP to check its upload, cloud and tablet-to-tablet transfer
 * endpoints, and reads back what a ServicesProcess started by the test recorded in its State.
 * TransferTests works on the shared app: Learner imports a learner through ServiceTests.Import and
 * looks up its id in the candidate list, SyncState reads that learner's transfer state, and Until
 * polls a condition until it holds or a deadline fails the test. TransferRuleTests starts an app
 * of its own per test, with upload and cloud URLs written into its settings, so failures and the
 * cloud timer can be watched apart from other tests. The client-list tests send UDP datagrams to
 * port 10000 on loopback and poll the transfer client list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>/request/utility/ uploads, cloud and transfer between tablets, on the shared app with stubs/services.</summary>
    [Collection("app")]
    public class TransferTests
    {
        /// <summary>
        /// The shared app from the "app" collection; tests that need a learner import a fresh one
        /// with a unique surname, so lookups by SurName find only their own row.
        /// </summary>
        private readonly AppProcess app;

        public TransferTests(AppProcess app)
        {
            this.app = app;
        }

        /// <summary>Imports a learner with one open lesson (transfer state 3) and returns its id.</summary>
        internal static int Learner(AppProcess app, string surName)
        {
            // The array holds one learner; SerializedData is itself a JSON string with an empty
            // schueler_fahrstunden list, hence the doubled escaping. SessionStartTime 2025-03-01
            // 10:00 becomes the open lesson whose start is later checked in the cloud data and on
            // the demo copy.
            ServiceTests.Import(app, "[{\"Identifier\":\"" + ServiceTests.NewIdent() + "\",\"PreName\":\"Wolke\",\"SurName\":\"" + surName + "\",\"Birthday\":\"2006-05-04T00:00:00\",\"Classes\":\"B\","
                + "\"ExaminationClassId\":5,\"SerializedData\":\"{\\\"schueler_fahrstunden\\\":[]}\",\"SessionStartTime\":\"2025-03-01T10:00:00\"}]");
            // If the import left no learner with this surname, Candidate returns null and indexing
            // it throws, which fails the calling test.
            return (int)Candidate(app, c => (string)c["SurName"] == surName)["Id"];
        }

        internal static JToken Candidate(AppProcess app, Func<JToken, bool> which)
        {
            // Fetches the whole candidate list on every call, so each result shows the app's
            // current state; SingleOrDefault gives null when nothing matches and throws when more
            // than one candidate matches.
            return JArray.Parse(app.Get("/request/persistance/candidatelist")).SingleOrDefault(c => which(c));
        }

        /// <summary>
        /// Throws when no candidate has the id, because Candidate then returns null.
        /// </summary>
        internal static int SyncState(AppProcess app, int id) => (int)Candidate(app, c => (int)c["Id"] == id)["SyncState"];

        internal static void Until(Func<bool> condition, int seconds = 20)
        {
            // The condition is checked before the deadline, so a condition that already holds
            // returns at once; with seconds 5 there are about 25 checks, 200 ms apart, before the
            // assertion fails.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "condition not met in " + seconds + " s");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file's bytes, the same form as the "sha256" recorded for an
        /// upload.
        /// </summary>
        private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

        /// <summary>The single upload that arrived: the database file and an empty log, with the app's account.</summary>
        private void AssertDatabaseUploaded(ServicesProcess services)
        {
            // Assert.Single fails on zero or several uploads, so each test counts on its own
            // ServicesProcess having recorded only this one.
            var upload = (JObject)Assert.Single((JArray)services.State["uploads"]);
            Assert.Equal("<upload-user>", (string)upload["user"]);
            Assert.Equal(Environment.MachineName, (string)upload["computer"]);
            Assert.Equal("lernverlauf.s3db", (string)upload["files"].Single(f => (string)f["field"] == "datenbank")["filename"]);
            // The hash must equal that of the database file on disk now, so the upload carried the
            // file's whole current content.
            Assert.Equal(Sha256(app.DatabasePath), (string)upload["files"].Single(f => (string)f["field"] == "datenbank")["sha256"]);
            // The log part must be present and have size 0.
            Assert.Equal(0, (int)upload["files"].Single(f => (string)f["field"] == "log")["size"]);
        }

        [Fact]
        public void UploadSendsTheDatabase()
        {
            // The using declaration disposes the services process when the test returns.
            using var services = new ServicesProcess();
            // The endpoint answers the text true when the upload succeeded;
            // OnlyAnOkAnswerCountsAsUploaded shows the false case.
            Assert.Equal("true", app.Get("/request/utility/upload"));
            AssertDatabaseUploaded(services);
        }

        [Fact]
        public void ServiceUploadSendsTheDatabase()
        {
            using var services = new ServicesProcess();
            Assert.Equal("true", app.Get("/request/utility/uploaddbservice"));
            AssertDatabaseUploaded(services);
        }

        [Fact]
        public void ServiceUploadAllSendsEveryDatabaseFileOfTheFolder()
        {
            using var services = new ServicesProcess();
            // A second .s3db file in the database's folder, with a unique name so it cannot clash
            // with lernverlauf.s3db or files of earlier runs.
            var archive = Path.Combine(Path.GetDirectoryName(app.DatabasePath), "archiv-" + Guid.NewGuid().ToString("N") + ".s3db");
            // The content is no database; only its hash is checked, to show the file was sent
            // unchanged.
            File.WriteAllText(archive, "alte Daten");
            try
            {
                Assert.Equal("true", app.Get("/request/utility/uploaddbserviceall"));
                // One datenbank part per recorded upload, so the list holds one entry per file
                // sent.
                var files = ((JArray)services.State["uploads"]).Select(u => u["files"].Single(f => (string)f["field"] == "datenbank")).ToList();
                // Ordinal sorting makes the check independent of upload order: "archiv-…" comes
                // before "lernverlauf.s3db" because 'a' < 'l'. Exactly two names are expected, so
                // any other .s3db file in that folder would fail the test.
                Assert.Equal(new[] { Path.GetFileName(archive), "lernverlauf.s3db" }, files.Select(f => (string)f["filename"]).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal(Sha256(archive), (string)files.Single(f => (string)f["filename"] == Path.GetFileName(archive))["sha256"]);
            }
            finally
            {
                // Deleting in finally keeps the extra file out of later runs even when an
                // assertion fails.
                File.Delete(archive);
            }
        }

        [Fact]
        public void CloudUploadStoresTheLearnersData()
        {
            using var services = new ServicesProcess();
            var id = Learner(app, ServiceTests.NewIdent());
            Assert.Equal("true", app.Get("/request/utility/cloudupload?candidateId=" + id));
            // The freshly imported learner has SyncState 3; a successful cloud upload sets it to
            // 1.
            Assert.Equal(1, SyncState(app, id));

            // The cloud record is keyed by the learner id as a string.
            var entry = (JObject)Assert.Single((JArray)services.State["cloud"]);
            Assert.Equal(id.ToString(), (string)entry["id"]);
            Assert.Equal("arge", (string)entry["distributor"]);
            // data is a JSON string; the lesson opened at import is its single
            // schueler_fahrstunden entry, with start written as "yyyy-MM-dd HH:mm:ss".
            var lesson = Assert.Single((JArray)JObject.Parse((string)entry["data"])["schueler_fahrstunden"]);
            Assert.Equal("2025-03-01 10:00:00", (string)lesson["start"]);
        }

        [Fact]
        public void CloudDownloadPutsTheStoredDataBackIntoTheLearner()
        {
            using var services = new ServicesProcess();
            var id = Learner(app, ServiceTests.NewIdent());
            Assert.Equal("true", app.Get("/request/utility/cloudupload?candidateId=" + id));
            // Closing the lesson after the upload changes the learner locally, so the download has
            // something to overwrite.
            Assert.Equal("true", app.Post("/request/persistance/closesession", "id=" + id + "&examinationClass=B&erinnerung=Kurven+ueben&unterschriftschueler=S&unterschriftlehrer=L&datum=2025-03-02&uebung=1&uebungzeitvon=10:00&uebungdauer=45"));
            // Confirms the lesson has an EndTime before the download.
            Assert.NotNull((string)Assert.Single(Candidate(app, c => (int)c["Id"] == id)["Sessions"])["EndTime"]);

            // the lesson comes back as it was uploaded (still open), and the learner counts as transferred
            Assert.Equal("true", app.Get("/request/utility/clouddownload?candidateId=" + id));
            var learner = Candidate(app, c => (int)c["Id"] == id);
            var lesson = Assert.Single(learner["Sessions"]);
            Assert.Equal(new DateTime(2025, 3, 1, 10, 0, 0), (DateTime)lesson["StartTime"]);
            Assert.Null((string)lesson["EndTime"]);
            // A download leaves SyncState 0, unlike the 1 after an upload.
            Assert.Equal(0, (int)learner["SyncState"]);

            // nothing stored for this learner
            var other = Learner(app, ServiceTests.NewIdent());
            // Nothing was uploaded for this learner, so the download answers false and its
            // SyncState stays 3, as at import.
            Assert.Equal("false", app.Get("/request/utility/clouddownload?candidateId=" + other));
            Assert.Equal(3, SyncState(app, other));
        }

        [Fact]
        public void TransferCandidateSendsTheLearnerToTheOtherTabletAsDemo()
        {
            var surName = ServiceTests.NewIdent();
            var id = Learner(app, surName);
            // the other tablet is reached through this machine's network address, not through loopback
            var address = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            // Port 8001 on this machine's first IPv4 address of an up, non-loopback interface;
            // First throws when there is none. The copy lands in the same candidate list, so the
            // app receives its own transfer.
            Assert.Equal("true", app.Get("/request/utility/transfercandidate?candidateId=" + id + "&client=" + address + ":8001"));

            // The received learner has " Demo" appended to its surname.
            var demo = Candidate(app, c => (string)c["SurName"] == surName + " Demo");
            Assert.NotNull(demo);
            Assert.Equal("Wolke", (string)demo["PreName"]);
            // The copy's identifier is recomputed: MD5 over the UTF-8 bytes of PreName + SurName
            // (with " Demo") + the birthday's DateTime string in the current culture, shown by
            // BitConverter.ToString as dash-separated uppercase hex.
            Assert.Equal(BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes("Wolke" + surName + " Demo" + new DateTime(2006, 5, 4)))), (string)demo["Identifier"]);
            Assert.Equal(new DateTime(2025, 3, 1, 10, 0, 0), (DateTime)Assert.Single(demo["Sessions"])["StartTime"]);
            // The copy is a new row; the next line checks that the original stays under its own id
            // and surname.
            Assert.NotEqual(id, (int)demo["Id"]);
            Assert.NotNull(Candidate(app, c => (int)c["Id"] == id && (string)c["SurName"] == surName));
        }

        [Fact]
        public void TransferCandidateToAServerThatAnswersWithAnErrorIsNoTransfer()
        {
            // the services stand-in has no /request/service/import: it answers 404
            using var services = new ServicesProcess();
            var id = Learner(app, ServiceTests.NewIdent());
            // Port 8095 is the one the services process uses in TransferRuleTests; an error answer
            // from the target makes the transfer answer false.
            Assert.Equal("false", app.Get("/request/utility/transfercandidate?candidateId=" + id + "&client=127.0.0.1:8095"));
        }

        [Fact]
        public void TransferClientListStillTakesTabletsAfterADatagramThatIsNoAnnouncement()
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 0));
            // "hallo" is no JSON and "null" gives no object, so neither is an announcement; the
            // third is one. The test passes only if the app still takes announcements after the
            // first two.
            foreach (var text in new[] { "hallo", "null", "{\"ClientName\":\"tablet-c\",\"ClientVersion\":\"9.9\",\"ClientPort\":8001}" })
            {
                var datagram = Encoding.ASCII.GetBytes(text);
                udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 10000));
            }
            Until(() => JArray.Parse(app.Get("/request/utility/transferclientlist")).Any(c => (string)c["ClientIp"] == "127.0.0.3"), 5);
        }

        [Fact]
        public void TransferClientListShowsAnotherTabletUntilItFallsSilent()
        {
            // from 127.0.0.2: the app's own datagrams come from 127.0.0.1, and a client is known by its address
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            var datagram = Encoding.ASCII.GetBytes("{\"ClientName\":\"tablet-b\",\"ClientVersion\":\"9.9\",\"ClientPort\":8001}");
            // Re-reads the list on each call, so every check sees the current ticks; null while
            // the tablet is not listed.
            JToken Client() => JArray.Parse(app.Get("/request/utility/transferclientlist")).SingleOrDefault(c => (string)c["ClientIp"] == "127.0.0.2");

            udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 10000));
            Until(() => Client() != null, 5);
            Assert.Equal("tablet-b", (string)Client()["ClientName"]);
            Assert.Equal(8001, (int)Client()["ClientPort"]);
            // The app's own announcement is not listed under its host name.
            Assert.DoesNotContain(JArray.Parse(app.Get("/request/utility/transferclientlist")), c => (string)c["ClientName"] == Dns.GetHostName());

            // each check takes a tick, a datagram gives the three back
            Until(() => (int?)Client()?["ClientTicks"] == 2, 7);
            // The datagram gives the tablet its three ticks back, which the next Until waits for.
            udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 10000));
            Until(() => (int?)Client()?["ClientTicks"] == 3, 5);
            // From three ticks, the entry must vanish between 9 and 17 seconds later; the range
            // leaves room for the check period and the 200 ms polling.
            var silent = DateTime.Now;
            Until(() => Client() == null);
            Assert.InRange((DateTime.Now - silent).TotalSeconds, 9, 17);
        }
    }

    /// <summary>The rules under the uploads and the cloud timer, each on an app of its own with its config.xml.</summary>
    [Collection("own app")]
    public class TransferRuleTests
    {
        /// <summary>
        /// The upload URL is baseUrl + "upload.php" and the cloud URL is baseUrl itself, so both go
        /// to the same host; settings is appended after them. Requests wait until the log shows
        /// "Backend initialized".
        /// </summary>
        private static AppProcess StartWithConfig(string baseUrl, string settings = "")
        {
            var app = AppProcess.StartWithSettings("<interface.uploadurl>" + baseUrl + "upload.php</interface.uploadurl><interface.cloudurl>" + baseUrl + "</interface.cloudurl>" + settings);
            app.WaitForLog("Backend initialized");
            return app;
        }

        [Fact]
        public void OnlyAnOkAnswerCountsAsUploaded()
        {
            // the stand-in has nothing under /nichts/: it answers 404
            using var app = StartWithConfig("http://127.0.0.1:8095/nichts/");
            var id = TransferTests.Learner(app, ServiceTests.NewIdent());
            // A freshly imported learner starts with SyncState 3.
            Assert.Equal(3, TransferTests.SyncState(app, id));

            // no server: the transfer state stays as it was
            Assert.Equal("false", app.Get("/request/utility/cloudupload?candidateId=" + id));
            Assert.Equal(3, TransferTests.SyncState(app, id));
            Assert.Equal("false", app.Get("/request/utility/upload"));

            // another answer than "ok": the learner is left to upload (-1)
            using var services = new ServicesProcess();
            Assert.Equal("false", app.Get("/request/utility/cloudupload?candidateId=" + id));
            // A cloud upload that gets an answer other than ok leaves SyncState -1, unlike the 3
            // kept when no server was reached.
            Assert.Equal(-1, TransferTests.SyncState(app, id));
            Assert.Equal("false", app.Get("/request/utility/upload"));
            Assert.Equal("false", app.Get("/request/utility/uploaddbservice"));
            // uploaddbservice logs the failure with the file name.
            app.WaitForLog("Service Upload: Fehler beim Datenupload lernverlauf.s3db");
            Assert.Equal("false", app.Get("/request/utility/clouddownload?candidateId=" + id));
            // Nothing was recorded, confirming that every false above came from an error answer.
            Assert.Empty((JArray)services.State["uploads"]);
            Assert.Empty((JArray)services.State["cloud"]);
        }

        [Fact]
        public void CloudTimerUploadsTheLearnersLeftToUploadUntilItWorks()
        {
            // Both settings are set to true so the cloud timer runs, as this test relies on.
            using var app = StartWithConfig("http://127.0.0.1:8095/obvovik/", "  <interface.usecloud>true</interface.usecloud>\n  <useinterface>true</useinterface>");
            var done = TransferTests.Learner(app, ServiceTests.NewIdent());
            // This learner keeps only its open lesson, so its state 3 keeps it out of the timer's
            // uploads.
            var open = TransferTests.Learner(app, ServiceTests.NewIdent());
            // a closed lesson leaves the learner to upload
            Assert.Equal("true", app.Post("/request/persistance/closesession", "id=" + done + "&examinationClass=B&erinnerung=&unterschriftschueler=S&unterschriftlehrer=L&datum=2025-03-02&uebung=1&uebungzeitvon=10:00&uebungdauer=45"));
            Assert.Equal(-1, TransferTests.SyncState(app, done));

            // no server yet: the timer tries, and the learner stays left to upload
            app.WaitForLog("Connection refused");
            Assert.Equal(-1, TransferTests.SyncState(app, done));

            using var services = new ServicesProcess();
            // Once the services process is up, a later timer run uploads the learner; Until waits
            // up to 20 s for SyncState 1.
            TransferTests.Until(() => TransferTests.SyncState(app, done) == 1);
            Assert.Equal(done.ToString(), (string)Assert.Single((JArray)services.State["cloud"])["id"]);
            // The timer left the learner with state 3 alone.
            Assert.Equal(3, TransferTests.SyncState(app, open));
        }

        [Fact]
        public void CloudTimerWaitsForASlowUploadBeforeItTriesAgain()
        {
            // a cloud server that takes the upload's connection and has not answered yet
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                // The cloud URL is the listener's base address, and upload.php lies on the same
                // port.
                using var app = StartWithConfig("http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/", "  <interface.usecloud>true</interface.usecloud>\n  <useinterface>true</useinterface>");
                var id = TransferTests.Learner(app, ServiceTests.NewIdent());
                Assert.Equal("true", app.Post("/request/persistance/closesession", "id=" + id + "&examinationClass=B&erinnerung=&unterschriftschueler=S&unterschriftlehrer=L&datum=2025-03-02&uebung=1&uebungzeitvon=10:00&uebungdauer=45"));
                var upload = server.AcceptTcpClientAsync();
                // Waits up to 20 s for the timer's first connection; first is kept open until the
                // try block ends.
                Assert.True(upload.Wait(20000), "no upload");
                using var first = upload.Result;

                // more than a period of the timer: no second upload of the same learner
                Thread.Sleep(8000);
                // Pending false means no second connection arrived during the 8 s, while the first
                // upload was still open.
                Assert.False(server.Pending());
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails; the app is
                // disposed before this, at the end of the try block.
                server.Stop();
            }
        }
    }
}
