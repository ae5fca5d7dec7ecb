/*
 * Covers the service endpoints under /request/service/ on the shared app, and the app's start-up
 * behaviour on apps of their own. ServiceTests sends examiners and learner lists as JSON, checks
 * the status codes and reads learners back through export. Its static NewIdent, Import and Export
 * helpers are also used by DatabaseStartTests. Those tests start an app in a fresh home and kill
 * it, then edit its SQLite file with the sqlite3 command to stage an older or broken database. A
 * second app is then started in the same home, and the tests check what that start made of the
 * database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>/request/service/: examiner, import, export, delete.</summary>
    [Collection("app")]
    public class ServiceTests
    {
        /// <summary>
        /// The collection's shared app; the learners imported here stay in it unless a test deletes
        /// them.
        /// </summary>
        private readonly AppProcess app;

        public ServiceTests(AppProcess app)
        {
            this.app = app;
        }

        /// <summary>
        /// "T" plus ten hex digits of a GUID, such as "T0a1b2c3d4e", so imports never match another
        /// test's learner by identifier.
        /// </summary>
        internal static string NewIdent() => "T" + Guid.NewGuid().ToString("N").Substring(0, 10);

        internal static string Import(AppProcess app, string json)
        {
            // Posts the raw JSON list; import answers 201 Created with the number of learners it
            // inserted, which is "0" when every learner matched a known one.
            var response = app.Send(HttpMethod.Post, "/request/service/import", json);
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        internal static JArray Export(AppProcess app, string query)
        {
            // The query may filter by idents and lastupdate; an empty query exports every learner.
            return JArray.Parse(app.Get("/request/service/export" + query));
        }

        /// <summary>A learner whose import opens a lesson at the given start (the import needs data along with it).</summary>
        private static string WithLesson(string ident, string start)
        {
            // SerializedData is JSON inside a JSON string, so its quotes are escaped twice; it
            // carries an empty lesson table, and SessionStartTime gives the start of the lesson
            // the import opens.
            return "{\"Identifier\":\"" + ident + "\",\"PreName\":\"L\",\"SurName\":\"" + ident + "\",\"ExaminationClassId\":5,"
                + "\"SerializedData\":\"{\\\"schueler_fahrstunden\\\":[]}\",\"SessionStartTime\":\"" + start + "\"}";
        }

        [Fact]
        public void StoresAndUpdatesTheExaminer()
        {
            // The examiner travels as the form field "examiner" holding URL-encoded JSON; Id 0
            // inserts a new examiner, which becomes the current one.
            var post = app.Send(HttpMethod.Post, "/request/service/examiner", "examiner=" + WebUtility.UrlEncode("{\"Id\":0,\"PreName\":\"Erika\",\"SurName\":\"Muster\",\"Number\":\"FL-1\"}"));
            Assert.Equal(HttpStatusCode.Created, post.StatusCode);
            Assert.Equal("true", post.Content.ReadAsStringAsync().Result);
            var current = JObject.Parse(app.Get("/request/persistance/currentexaminer"));
            var id = (int)current["Id"];
            Assert.Equal("Muster", (string)current["SurName"]);

            // a known id is updated in place, and stays the current examiner
            var count = JArray.Parse(app.Get("/request/persistance/examinerlist")).Count;
            // PUT is accepted like POST and also answers 201.
            var put = app.Send(HttpMethod.Put, "/request/service/examiner", "examiner=" + WebUtility.UrlEncode("{\"Id\":" + id + ",\"PreName\":\"Erika\",\"SurName\":\"Neu\",\"Number\":\"FL-2\"}"));
            Assert.Equal(HttpStatusCode.Created, put.StatusCode);
            var list = JArray.Parse(app.Get("/request/persistance/examinerlist"));
            Assert.Equal(count, list.Count);
            Assert.Equal("FL-2", (string)list.Single(x => (int)x["Id"] == id)["Number"]);

            // an unknown positive id is inserted with that id
            Assert.Equal(HttpStatusCode.Created, app.Send(HttpMethod.Post, "/request/service/examiner", "examiner=" + WebUtility.UrlEncode("{\"Id\":" + (id + 50) + ",\"PreName\":\"O\",\"SurName\":\"Ober\"}")).StatusCode);
            Assert.Equal(id + 50, (int)JObject.Parse(app.Get("/request/persistance/currentexaminer"))["Id"]);

            // no examiner field
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(HttpMethod.Post, "/request/service/examiner", "name=x").StatusCode);
        }

        [Fact]
        public void ImportInsertsNewLearnersAndUpdatesKnownOnesByIdentifier()
        {
            var ident = NewIdent();
            var name = NewIdent();
            // Both learners are new, so the import answers "2"; the second has no identifier.
            Assert.Equal("2", Import(app, "[{\"Identifier\":\"" + ident + "\",\"PreName\":\"Anna\",\"SurName\":\"Alt\",\"Birthday\":\"2006-05-04T00:00:00\",\"Classes\":\"B\"},"
                + "{\"PreName\":\"" + name + "\",\"SurName\":\"Bau\",\"Classes\":\"B197\"}]"));
            // without an identifier, the learner is known by the hash of the names (and birthday)
            var hash = BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes(name + "Bau")));

            // The same two learners again: the first matches by identifier despite its new surname
            // and birthday, the second by its unchanged names, so nothing is inserted and the
            // answer is "0".
            Assert.Equal("0", Import(app, "[{\"Identifier\":\"" + ident + "\",\"PreName\":\"Anna\",\"SurName\":\"Neu\",\"Birthday\":\"2006-05-05T00:00:00\",\"Classes\":\"B,B197\"},"
                + "{\"PreName\":\"" + name + "\",\"SurName\":\"Bau\",\"Classes\":\"B\"}]"));

            var learners = Export(app, "?idents=" + ident + "," + hash);
            Assert.Equal(2, learners.Count);
            var anna = learners.Single(x => (string)x["Identifier"] == ident);
            Assert.Equal("Neu", (string)anna["SurName"]);
            Assert.Equal(new DateTime(2006, 5, 5), (DateTime)anna["Birthday"]);
            Assert.Equal("B,B197", (string)anna["Classes"]);
            // The learner known by the hash took the new class B instead of B197.
            Assert.Equal("B", (string)learners.Single(x => (string)x["Identifier"] == hash)["Classes"]);

            // a body that is not a list of learners
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(HttpMethod.Post, "/request/service/import", "{\"PreName\":\"x\"}").StatusCode);
        }

        [Fact]
        public void ImportKeepsTheLessonWhenARowOfAnotherTableDoesNotFit()
        {
            var ident = NewIdent();
            // the documentation row has a column this database doesn't know (as from another app version)
            var data = "{\"schueler_fahrstunden\":[{\"id\":\"1\",\"schueler_id\":\"1\",\"klasse_id\":\"5\",\"start\":\"2025-01-10 10:00:00\",\"ende\":\"2025-01-10 11:00:00\"}],"
                + "\"schueler_fahraufgabe_dokumentation\":[{\"id\":\"1\",\"schueler_id\":\"1\",\"zeit\":\"2025-01-10 10:30:00\",\"spalte\":\"x\"}]}";
            // JObject escapes the data string itself when serialised, so no manual quoting is
            // needed here.
            var learner = new JObject { ["Identifier"] = ident, ["PreName"] = "L", ["SurName"] = ident, ["ExaminationClassId"] = 5, ["SerializedData"] = data };
            // The learner is inserted although one of its rows does not fit.
            Assert.Equal("1", Import(app, new JArray(learner).ToString()));
            var lesson = Export(app, "?idents=" + ident).Single()["Sessions"].Single();
            // The lesson keeps the end time from its own row.
            Assert.Equal(new DateTime(2025, 1, 10, 11, 0, 0), (DateTime)lesson["EndTime"]);
        }

        [Fact]
        public void AFailedImportLeavesTheDatabaseWritable()
        {
            // two learners of the same name, without identifier and birthday, get the same identifier
            var name = NewIdent();
            // Both twins are inserted, so the answer is "2".
            Assert.Equal("2", Import(app, "[{\"PreName\":\"Zwilling\",\"SurName\":\"" + name + "\",\"ExaminationClassId\":5},{\"PreName\":\"Zwilling\",\"SurName\":\"" + name + "\",\"ExaminationClassId\":5}]"));
            // The twins' ids are collected up front so the finally block can delete them.
            var twins = JArray.Parse(app.Get("/request/persistance/candidatelist")).Where(c => (string)c["SurName"] == name).Select(c => (int)c["Id"]).ToList();
            try
            {
                // so the next import can't match learners by identifier and fails, and other jobs still write
                Assert.Equal(HttpStatusCode.InternalServerError, app.Send(HttpMethod.Post, "/request/service/import", "[{\"Identifier\":\"" + NewIdent() + "\",\"PreName\":\"N\",\"SurName\":\"N\",\"ExaminationClassId\":5}]").StatusCode);
                // storecandidate still answers true, so the failed import left the database open
                // to writes.
                Assert.Equal("true", app.Post("/request/persistance/storecandidate", "PreName=Lena&SurName=" + NewIdent() + "&Classes=B"));
            }
            finally
            {
                // Cleanup goes through the service's DELETE with the learner id.
                twins.ForEach(id => app.Send(HttpMethod.Delete, "/request/service/delete?id=" + id));
            }
        }

        [Fact]
        public void ExportFiltersByIdentsAndLastUpdate()
        {
            string early = NewIdent(), late = NewIdent(), none = NewIdent();
            // early and late open lessons in March and May 2024, none has no lesson; all three are
            // inserted.
            Assert.Equal("3", Import(app, "[" + WithLesson(early, "2024-03-01T10:00:00") + "," + WithLesson(late, "2024-05-01T10:00:00")
                + ",{\"Identifier\":\"" + none + "\",\"PreName\":\"L\",\"SurName\":\"" + none + "\",\"ExaminationClassId\":5}]"));
            var idents = "?idents=" + early + "," + late + "," + none;

            var all = Export(app, idents);
            // Both sides are sorted, so the order export uses does not matter.
            Assert.Equal(new[] { early, late, none }.OrderBy(x => x), all.Select(x => (string)x["Identifier"]).OrderBy(x => x));
            // the last update is the start of a still open lesson, and the least date without one
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), (DateTime)all.Single(x => (string)x["Identifier"] == early)["LastUpdate"]);
            Assert.Equal(DateTime.MinValue, (DateTime)all.Single(x => (string)x["Identifier"] == none)["LastUpdate"]);

            // A lastupdate of 2024-04-01 keeps only late, since the start of 1 May is after it,
            // while 1 March and DateTime.MinValue are not.
            Assert.Equal(new[] { late }, Export(app, idents + "&lastupdate=2024-04-01").Select(x => (string)x["Identifier"]));
            // An unknown ident gives an empty array, not an error.
            Assert.Empty(Export(app, "?idents=" + NewIdent()));

            // export answers GET only
            Assert.Equal(HttpStatusCode.NoContent, app.Send(HttpMethod.Post, "/request/service/export", "").StatusCode);
        }

        [Fact]
        public void DeleteRemovesTheLearner()
        {
            string keep = NewIdent(), gone = NewIdent();
            // Two learners with lessons; only one is deleted below.
            Import(app, "[" + WithLesson(keep, "2024-03-01T10:00:00") + "," + WithLesson(gone, "2024-03-01T10:00:00") + "]");
            // The service deletes by learner id, which export reports.
            var id = (int)Export(app, "?idents=" + gone).Single()["Id"];

            // A successful deletion answers 200 OK with "true".
            var response = app.Send(HttpMethod.Delete, "/request/service/delete?id=" + id);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("true", response.Content.ReadAsStringAsync().Result);
            // Only the other learner is still exported.
            Assert.Equal(new[] { keep }, Export(app, "?idents=" + keep + "," + gone).Select(x => (string)x["Identifier"]));

            // no id, and a method the service doesn't know
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(HttpMethod.Post, "/request/service/delete", "ident=" + keep).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, app.Send(HttpMethod.Get, "/request/service/nothing").StatusCode);
        }

        [Fact]
        public void ABrowsersPreflightDeletesNoLearner()
        {
            var ident = NewIdent();
            Import(app, "[" + WithLesson(ident, "2024-03-01T10:00:00") + "]");
            var id = (int)Export(app, "?idents=" + ident).Single()["Id"];

            // The answer to OPTIONS is not checked; only the learner's survival matters.
            app.Send(HttpMethod.Options, "/request/service/delete?id=" + id);
            Assert.Equal(new[] { ident }, Export(app, "?idents=" + ident).Select(x => (string)x["Identifier"]));
        }
    }

    /// <summary>What the app does at start (its database, a storage permission denied), and deleting all learners.</summary>
    [Collection("own app")]
    public class DatabaseStartTests
    {
        /// <summary>Runs the sql with the sqlite3 command on the database file, and gives its output.</summary>
        private static string Sqlite(string database, string sql)
        {
            // sqlite3 must be on the PATH; both streams are redirected so that an error ends up in
            // the assertion message.
            var info = new ProcessStartInfo("sqlite3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // ArgumentList passes the database and the SQL as separate arguments, so the SQL needs
            // no shell quoting.
            info.ArgumentList.Add(database);
            info.ArgumentList.Add(sql);
            using var process = Process.Start(info);
            // The output is trimmed so a single value such as "1" compares directly; several rows
            // stay joined by newlines with "|" between columns.
            var output = process.StandardOutput.ReadToEnd().Trim();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the test and shows sqlite3's error text.
            Assert.True(process.ExitCode == 0, error);
            return output;
        }

        private static void AssertNoErrors(AppProcess app)
        {
            // Stack-trace lines start with three spaces and "at", so these checks catch logged
            // exceptions as well as error lines.
            Assert.DoesNotContain(app.Output, line => line.StartsWith("   at ") || line.Contains("[ERROR]") || line.Contains("error DatabaseServices"));
        }

        [Fact]
        public void AStartWithTheStoragePermissionDeniedStillOpensTheStartPage()
        {
            // The app starts with the storage permission denied.
            using var app = AppProcess.Start("--deny", "android.permission.WRITE_EXTERNAL_STORAGE");
            // Waits for the snackbar telling that saving files is not permitted.
            app.WaitForLog("snackbar: keine Berechtigung zum Speichern von Dateien erfolgt");
            // WaitForLog returns the matching line, which must show that the start page loaded
            // with HTTP 200.
            Assert.Contains("HTTP 200", app.WaitForLog("WebView http://127.0.0.1:8001/html/schueler.html"));
            // The test job still answers, so requests are handled without the permission.
            Assert.Equal("Anfrage verarbeitet", app.Get("/request/test"));
        }

        [Fact]
        public void AnOlderDatabaseIsKeptAndItsLearnersMigrated()
        {
            // NewHome gives an empty home directory; the finally block removes it with everything
            // in it.
            var home = AppProcess.NewHome();
            try
            {
                using (var first = AppProcess.StartIn(home))
                {
                    // The first start installs the database into the new home.
                    first.WaitForLog("installing database");
                    // The new examiner becomes the current one, and the check after the restart
                    // expects it there.
                    first.Send(HttpMethod.Post, "/request/service/examiner", "examiner=" + WebUtility.UrlEncode("{\"Id\":0,\"PreName\":\"E\",\"SurName\":\"Muster\"}"));
                    // A learner of class B197 with an open lesson, to be found again after the
                    // migration.
                    Assert.Equal("1", ServiceTests.Import(first, "[{\"Identifier\":\"M1\",\"PreName\":\"Mia\",\"SurName\":\"Mig\",\"ExaminerId\":1,\"ExaminationClassId\":18,\"Classes\":\"B197\","
                        + "\"SerializedData\":\"{\\\"schueler_fahrstunden\\\":[]}\",\"SessionStartTime\":\"2024-03-01T10:00:00\"}]"));
                    first.Post("/request/persistance/createelement", "type=documentation&dataKey=fahrtechnischerabschluss&Caption=Eigener");
                    // The app is killed so its database file can be edited before the next start.
                    first.Kill();
                    // Version "0" makes the file look older than the bundled database.
                    Sqlite(first.DatabasePath, "update metadata set value = '0' where key = 'dbversion'");
                }
                using var app = AppProcess.StartIn(home);
                app.WaitForLog("Backend initialized");
                // the bundled database is installed, and the old file kept under the bundled version's number
                var version = Sqlite(app.DatabasePath, "select value from metadata where key = 'dbversion'");
                Assert.NotEqual("0", version);
                Assert.Contains(app.Output, line => line.Contains("updating database to version " + version));
                // The old file is kept beside it as the database path plus "." plus the new
                // version, still holding version "0".
                Assert.Equal("0", Sqlite(app.DatabasePath + "." + version, "select value from metadata where key = 'dbversion'"));

                // Learner, lesson, current examiner and own element all carried over into the new
                // database.
                var mia = ServiceTests.Export(app, "?idents=M1").Single();
                Assert.Equal("B197", (string)mia["Classes"]);
                Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), (DateTime)mia["Sessions"].Single()["StartTime"]);
                Assert.Equal("Muster", (string)JObject.Parse(app.Get("/request/persistance/currentexaminer"))["SurName"]);
                Assert.Contains(JObject.Parse(app.Get("/request/frontenddata?reload=1"))["DriveFinishes"], x => (string)x["Caption"] == "Eigener");
                // The start logged no errors.
                AssertNoErrors(app);
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void AnOlderDottedVersionMovesItsOwnFaultsIntoOwnElements()
        {
            var home = AppProcess.NewHome();
            try
            {
                using (var first = AppProcess.StartIn(home))
                {
                    first.WaitForLog("installing database");
                    first.Kill();
                    // the older layout: own faults (standard 0) linked to no sub-task or to two, one
                    // of them counted for a learner
                    Sqlite(first.DatabasePath, "update metadata set value = '0.9' where key = 'dbversion';"
                        + "create table fahraufgabenbeurteilung_teilfahraufgabe_fehler (fehler_id INTEGER, teilfahraufgabe_id INTEGER);"
                        + "create table ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_fehler (fehler_id INTEGER, ausbildungsfahrtenteil_id INTEGER);"
                        + "create table pruefungsvorbereitungteilfahraufgabe_fehler (fehler_id INTEGER, teilfahraufgabe_id INTEGER);"
                        + "insert into fahraufgabenfehler values (900, 'Ohne', 1, 4, 0, 0), (901, 'Zweimal', 1, 4, 0, 0);"
                        + "insert into fahraufgabenbeurteilung_teilfahraufgabe_fehler values (901, 1), (901, 2);"
                        + "insert into ausbildungsfahrtenfehler values (900, 'Fahrt', 1, 4, 0, 0);"
                        + "insert into pruefungsvorbereitungfehler values (900, 'Pruefung', 1, 4, 0, 0);"
                        + "insert into schueler (id, identifier, vorname, nachname) values (1, 'F1', 'F', 'F'); insert into schueler_klassen values (1, 5);"
                        + "insert into schueler_fahraufgabebeurteilung_lernstand (id, schueler_id, klasse_id) values (1, 1, 5);"
                        + "insert into schueler_fahraufgabebeurteilung_fehler (schueler_id, klasse_id, lernstand_id, fehler_id, anzahl, zeit) values (1, 5, 1, 901, 2, '2024-03-01 10:00:00');");
                }
                using var app = AppProcess.StartIn(home);
                app.WaitForLog("Backend initialized");
                // The migration ends at version "1".
                Assert.Equal("1", Sqlite(app.DatabasePath, "select value from metadata where key = 'dbversion'"));
                // one own element per fault and sub-task, and the learner's count once
                Assert.Equal("ausbildungsfahrt_fehler|1\nfahraufgabe_fehler|3\npruefungsvorbereitung_fehler|1", Sqlite(app.DatabasePath, "select art, count(*) from eigeneelemente group by art"));
                // One learner row with a count of 2, so the learner's count was carried over once,
                // not once per sub-task.
                Assert.Equal("1|2", Sqlite(app.DatabasePath, "select count(*), sum(anzahl) from schueler_eigeneelemente"));
                AssertNoErrors(app);
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void AFailedMigrationPutsTheInstalledDatabaseBack()
        {
            var home = AppProcess.NewHome();
            try
            {
                using (var first = AppProcess.StartIn(home))
                {
                    first.WaitForLog("installing database");
                    first.Kill();
                    // an older learner table with a column the bundled one no longer has
                    Sqlite(first.DatabasePath, "update metadata set value = '0' where key = 'dbversion'; alter table schueler add column alt TEXT;"
                        + "insert into schueler (id, identifier, vorname, nachname) values (1, 'K1', 'K', 'K'); insert into schueler_klassen values (1, 5);");
                }
                using var app = AppProcess.StartIn(home);
                app.WaitForLog("Backend initialized");
                // The migration fails on the extra column and logs it.
                Assert.Contains(app.Output, line => line.Contains("no column named alt"));
                // The learner is still exported, so the installed database was put back.
                Assert.Equal("K1", (string)ServiceTests.Export(app, "").Single()["Identifier"]);
                // The version is still "0", which confirms that the old file is the one in use.
                Assert.Equal("0", Sqlite(app.DatabasePath, "select value from metadata where key = 'dbversion'"));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void AStartRenumbersTheLearnersAndGivesEachAClass()
        {
            var home = AppProcess.NewHome();
            try
            {
                using (var first = AppProcess.StartIn(home))
                {
                    // Into an empty database the three learners get ids 1 to 3, so id 2 below is
                    // learner B.
                    ServiceTests.Import(first, "[{\"Identifier\":\"A\",\"PreName\":\"A\",\"SurName\":\"A\",\"ExaminationClassId\":5},"
                        + "{\"Identifier\":\"B\",\"PreName\":\"B\",\"SurName\":\"B\",\"ExaminationClassId\":5},"
                        + "{\"Identifier\":\"C\",\"PreName\":\"C\",\"SurName\":\"C\",\"ExaminationClassId\":18,"
                        + "\"SerializedData\":\"{\\\"schueler_fahrstunden\\\":[]}\",\"SessionStartTime\":\"2024-03-01T10:00:00\"}]");
                    // Deleting B leaves a gap between ids 1 and 3.
                    first.Send(HttpMethod.Delete, "/request/service/delete?id=2");
                    first.Kill();
                    // a learner that lost its class link
                    Sqlite(first.DatabasePath, "delete from schueler_klassen where schueler_id = 3");
                }
                using var app = AppProcess.StartIn(home);
                app.WaitForLog("Backend initialized");
                var learners = ServiceTests.Export(app, "");
                // After the restart the ids have no gap: C moved from 3 to 2.
                Assert.Equal(new[] { "1 A", "2 C" }, learners.Select(x => x["Id"] + " " + x["Identifier"]));
                var c = learners.Single(x => (string)x["Identifier"] == "C");
                // C has class B197 again, matching the class id 18 of its lesson.
                Assert.Equal("B197", (string)c["Classes"]);
                Assert.Equal(18, (int)c["Sessions"].Single()["ExaminationClassId"]);
                // The restored class link uses C's new id 2.
                Assert.Equal("2|18", Sqlite(app.DatabasePath, "select schueler_id || '|' || klasse_id from schueler_klassen where schueler_id = 2"));
                AssertNoErrors(app);

                // deleteall=1 removes every learner at once.
                var response = app.Send(HttpMethod.Post, "/request/service/delete", "deleteall=1");
                Assert.Equal("true", response.Content.ReadAsStringAsync().Result);
                Assert.Empty(ServiceTests.Export(app, ""));
                // The lesson rows are removed along with the learners.
                Assert.Equal("0", Sqlite(app.DatabasePath, "select count(*) from schueler_fahrstunden"));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }
    }
}
