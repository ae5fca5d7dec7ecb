/*
 * Drives the lesson-data endpoints under /request/persistance/ over HTTP and checks each answer by
 * reading the data back. Each test makes its own learner with NewLearner and writes through Call,
 * which sends form POSTs carrying candidateId. It reads back through Load, Sessions or the
 * candidate and education-level history endpoints. Parse turns every reply into a JToken tree, and
 * At and AssertFields walk that tree by a short path and a list of key=value pairs, so each
 * expectation fits on one line. Tests in the "app" collection run against the AppProcess handed to
 * the constructor.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// The lesson-data jobs of /request/persistance/ (store, load, delete, states, sessions and
    /// education levels), on learners made through persistance/storecandidate.
    /// </summary>
    [Collection("app")]
    public class LessonTests
    {
        private readonly AppProcess app;

        /// <summary>
        /// xUnit supplies the AppProcess of the "app" collection. Every request in the class goes
        /// through it.
        /// </summary>
        public LessonTests(AppProcess app)
        {
            this.app = app;
        }

        private static JToken Parse(string json)
        {
            // DateParseHandling.None keeps date values as the raw strings the server sent. A check
            // such as "Date=2025-03-02T00:00:00" therefore compares text, not a parsed DateTime.
            return JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>Makes a learner and, unless told not to, opens a lesson by loading it.</summary>
        private int NewLearner(string classes = "B", bool open = true)
        {
            // The "N" format gives 32 hex digits with no hyphens. The surname is then unique, and
            // the candidatelist lookup below finds this learner and no other.
            var surname = "L" + Guid.NewGuid().ToString("N");
            // storecandidate answers the plain text "true" on success. Classes is passed through
            // as given, so "B,B197" gives a learner with two classes.
            Assert.Equal("true", app.Post("/request/persistance/storecandidate", "PreName=Lena&SurName=" + surname + "&Classes=" + classes));
            // First throws if no entry has this surname, so a failed store shows up here even if
            // the reply looked right.
            var id = (int)Parse(app.Get("/request/persistance/candidatelist")).First(c => (string)c["SurName"] == surname)["Id"];
            if (open)
            {
                // An empty extra leaves out createSession=false, so this load is the one that
                // opens a lesson for the learner.
                Load(id, "");
            }
            return id;
        }

        /// <summary>
        /// The default extra adds createSession=false, so ordinary reads leave the lesson list
        /// untouched. Tests pass "" or other flags to open lessons, ask for history or set a
        /// session type.
        /// </summary>
        private JToken Load(int id, string extra = "&createSession=false", string examinationClass = "B")
        {
            return Parse(app.Get("/request/persistance/load?candidateId=" + id + "&examinationClass=" + examinationClass + extra));
        }

        /// <summary>
        /// The fields must already be form-encoded by the caller, with '+' for spaces and '&amp;'
        /// between pairs. They are appended after candidateId unchanged.
        /// </summary>
        private string Call(string method, int id, string fields)
        {
            return app.Post("/request/persistance/" + method, "candidateId=" + id + "&" + fields);
        }

        private JArray Sessions(int id)
        {
            // The cast throws if the candidate reply has no Sessions array, so a missing key fails
            // loudly.
            return (JArray)Parse(app.Get("/request/persistance/candidate?candidateId=" + id))["Sessions"];
        }

        /// <summary>The token at a path of keys and list positions split by '/'.</summary>
        private static JToken At(JToken token, string path)
        {
            // A leading '/' yields an empty first part. "/bemerkungen/0" therefore looks up the
            // key "" in the load reply, which is where remarks sit, then item 0.
            foreach (var part in path.Split('/'))
            {
                // Array steps are parsed as positions: for "fahraufgabe/dokumentation/0" the last
                // step indexes the array with 0.
                token = token is JArray array ? array[int.Parse(part)] : token[part];
                // A missing object key gives null and is reported with the whole path. A bad array
                // position throws from the indexer before this check runs.
                Assert.True(token != null, "nothing at " + path);
            }
            return token;
        }

        private static void AssertFields(JToken token, string expected)
        {
            foreach (var pair in expected.Split(';'))
            {
                // The limit of 2 splits only at the first '=', so a value may itself contain '='.
                // An empty value, as in "EndTime=", expects an empty string.
                var parts = pair.Split('=', 2);
                // A key missing from the token makes the indexer return null, and ToString then
                // throws instead of failing the assert. A JSON null reads as "", and booleans read
                // as "True" or "False".
                Assert.Equal(parts[1], token[parts[0]].ToString());
            }
        }

        /// <summary>
        /// Each row gives the form fields for one store, the path where that field shows up in the
        /// load reply, and the values expected there. In the cell row, the four colon-separated
        /// parts of dataId come back spread over DataId, ColumnId, FaultId and DataSubId. In
        /// "column:2", the suffix comes back as TypeId=2. The endrating date 02.03.2025, sent as
        /// day.month.year, reads back as 2025-03-02T00:00:00.
        /// </summary>
        [Theory]
        [InlineData("dataField=ratingfinish&dataKey=fahraufgabe&dataId=1&value=2", "fahraufgabe/bewertung/fahrtechnischerabschluss/0", "DataId=1;Value=2")]
        [InlineData("dataField=ratingpreparation&dataKey=basisausbildungaufgabe&dataId=1&value=3", "basisausbildungaufgabe/bewertung/fahrtechnischevorbereitung/0", "DataId=1;Value=3")]
        [InlineData("dataField=executed&dataKey=fahraufgabe&dataId=1&TaskId=1", "fahraufgabe/dokumentation/0", "DataId=1;GroupId=1")]
        [InlineData("dataField=successful&dataKey=ausbildungsfahrt&dataId=1&DriveId=1", "ausbildungsfahrt/dokumentation/0", "DataId=1;GroupId=1")]
        [InlineData("dataField=executed&dataKey=fahrtechnischevorbereitung&dataId=1", "fahrtechnischevorbereitung/dokumentation/0", "DataId=1;GroupId=0")]
        [InlineData("dataField=documentationrating&dataKey=basisausbildungaufgabe&value=2&BaseEducationTaskId=1", "basisausbildungaufgabe/dokumentationbewertung/0", "DataId=1;Rating=2")]
        [InlineData("dataField=column:2&dataKey=fahraufgabe&dataId=3&value=1", "fahraufgabe/bewertungspalte/0", "DataId=3;TypeId=2;Rating=1")]
        [InlineData("dataField=row:1&dataKey=fahraufgabe&dataId=1&value=2", "fahraufgabe/bewertungreihe/0", "DataId=1;TypeId=1;Rating=2")]
        [InlineData("dataField=cell&dataKey=ausbildungsfahrt&dataId=1:2:1:1&value=3&DriveId=1", "ausbildungsfahrt/fehler/0", "DataId=1;DataSubId=1;ColumnId=2;FaultId=1;Count=3;RatingDataId=1")]
        [InlineData("dataField=candidateendrating&dataKey=fahraufgabe&value=1", "fahraufgabe/abschluss/0", "CandidateRatingId=1;ExaminerRatingId=-1;IsCanceled=False")]
        [InlineData("dataField=examinerendrating&dataKey=ausbildungsfahrt&value=2&DriveId=1", "ausbildungsfahrt/abschluss/0", "ExaminerRatingId=2;GroupId=1")]
        [InlineData("dataField=endrating&dataKey=testfahrtgetriebe&value=&RatingId=1&Date=02.03.2025&StartTime=10:00&EndTime=10:45&IsIgo=1&SignatureExaminer=x&SignatureCandidate=y",
            "testfahrtgetriebe/abschluss/0", "RatingId=1;Date=2025-03-02T00:00:00;StartTime=10:00;EndTime=10:45;IsIgo=True;IsAgo=False;SignatureExaminer=x;SignatureCandidate=y")]
        [InlineData("dataField=bemerkung&dataKey=fahraufgabe&examinationClass=B&title=Fahraufgaben&value=Spiegel+beachten&graphics=", "/bemerkungen/0", "Remarks=Spiegel beachten;PageTitle=Fahraufgaben")]
        [InlineData("dataField=solution&dataKey=fahraufgabe&dataId=1&id=1&value=1", "fahraufgabe/loesungen/1/0", "DataId=1;SolutionId=1")]
        public void StoresEachDataFieldAndLoadsItBack(string fields, string path, string expected)
        {
            var id = NewLearner();
            var reply = Call("store", id, fields);
            // Some stores answer "true" and others answer a new row id. The || only parses the
            // reply when it isn't "true", so a reply like "false" throws FormatException here.
            Assert.True(reply == "true" || int.Parse(reply) > 0, reply);
            // Loading with createSession=false reads the stored value without opening a second
            // lesson.
            AssertFields(At(Load(id), path), expected);
        }

        [Fact]
        public void StoresTheEndRatingTextsOnTheSameLevelRow()
        {
            var id = NewLearner();
            Call("store", id, "dataField=examinerendrating&dataKey=fahraufgabe&value=1");
            // These two text fields answer "true" rather than an id, unlike row-creating stores.
            Assert.Equal("true", Call("store", id, "dataField=dangersendrating&dataKey=fahraufgabe&value=Glatteis"));
            Assert.Equal("true", Call("store", id, "dataField=endratingremarks&dataKey=fahraufgabe&value=gut"));
            // Single shows that the dangers and remarks texts did not add rows. The examiner
            // rating of 1 survives, and the candidate rating keeps -1.
            AssertFields(At(Load(id), "fahraufgabe/abschluss").Single(), "ExaminerRatingId=1;CandidateRatingId=-1");
        }

        [Fact]
        public void LoadOpensOneLessonAndTakesTheGivenType()
        {
            var id = NewLearner(open: false);
            // createSession=false on a learner with no open lesson must leave the lesson list
            // empty, as the next assert checks.
            Load(id);
            Assert.Empty(Sessions(id));
            var data = Load(id, "", "");
            // Assert.Equal compares the sequences in order, so the reply must list its sections in
            // exactly this order, with the remarks section under the empty key first.
            Assert.Equal(new[] { "", "pruefungsvorbereitung", "ausbildungsfahrt", "fahraufgabe", "basisausbildungaufgabe", "testfahrtgetriebe", "grundfahraufgabe", "fahrtechnischevorbereitung", "fahrtechnischerabschluss", "status", "completion" },
                ((JObject)data).Properties().Select(p => p.Name));
            // By the end exactly one lesson exists. It carries the sessionType=2 passed here and
            // ExaminationClassId 5 for class B, and its EndTime is empty because it is still open.
            Load(id, "&sessionType=2");
            var session = Sessions(id).Single();
            AssertFields(session, "ExaminationClassId=5;SessionType=2;EndTime=");
        }

        [Fact]
        public void DeletesDocumentationRatingsAndRemarks()
        {
            var id = NewLearner();
            Call("store", id, "dataField=executed&dataKey=grundfahraufgabe&dataId=1&AreaId=1");
            // For documentationrating the store reply is the new row's id, kept here to address
            // the delete below.
            var ratingId = Call("store", id, "dataField=documentationrating&dataKey=grundfahraufgabe&value=1&AreaId=1");
            Call("store", id, "dataField=bemerkung&dataKey=grundfahraufgabe&examinationClass=B&title=T&value=Notiz&graphics=");
            // One load before the deletes supplies the row ids. The ids stay valid because each
            // delete touches a different section.
            var data = Load(id);
            // An executed row is deleted by the Id the load reported. At returns a JToken, and
            // string concatenation writes its number as text.
            Assert.Equal("true", Call("delete", id, "dataField=executed&dataKey=grundfahraufgabe&dataId=1&id=" + At(data, "grundfahraufgabe/dokumentation/0/Id")));
            Assert.Equal("true", Call("delete", id, "dataField=dokumentationbewertung&dataKey=grundfahraufgabe&id=" + ratingId));
            Assert.Equal("true", Call("delete", id, "dataField=bemerkung&id=" + At(data, "/bemerkungen/0/Id")));
            // A fresh load after the deletes shows that all three sections are empty.
            data = Load(id);
            Assert.Empty(At(data, "grundfahraufgabe/dokumentation"));
            Assert.Empty(At(data, "grundfahraufgabe/dokumentationbewertung"));
            Assert.Empty(At(data, "/bemerkungen"));
        }

        [Fact]
        public void StoreStateSetsAndClearsAClosingMarker()
        {
            var id = NewLearner();
            // With deleteState=0 a closing marker is set for data 3 in group 6, subgroup 7 of
            // class id 5.
            Assert.Equal("true", Call("storestate", id, "examinationClassId=5&dataKey=fahraufgabe&dataId=3&groupId=6&subGroupId=7&deleteState=0"));
            var state = At(Load(id), "status/fahraufgabe");
            // The marker is reported under each of the three ids, each with the value 4.
            Assert.Equal(new[] { "4", "4", "4" }, new[] { "DataId/3", "GroupId/6", "SubGroupId/7" }.Select(p => At(state, p).ToString()));
            Assert.Equal("true", Call("storestate", id, "examinationClassId=5&dataKey=fahraufgabe&dataId=3&groupId=6&subGroupId=7&deleteState=1"));
            // The same call with deleteState=1 removes the marker, so the indexer on DataId finds
            // no "3" key and yields null. The DataId object itself must still exist or this line
            // throws.
            Assert.Null(Load(id)["status"]["fahraufgabe"]["DataId"]["3"]);
        }

        [Fact]
        public void StoreBadRatingDropsTheClosingMarker()
        {
            var id = NewLearner();
            Call("storestate", id, "examinationClassId=5&dataKey=fahraufgabe&dataId=3&groupId=6&subGroupId=7&deleteState=0");
            // Storing a bad rating with deleteRating=0 for the same data, group and subgroup
            // removes the marker set just before.
            Assert.Equal("true", Call("storebadrating", id, "dataKey=fahraufgabe&dataId=3&groupId=6&subGroupId=7&deleteRating=0"));
            Assert.Null(Load(id)["status"]["fahraufgabe"]["DataId"]["3"]);
            // Only the reply is checked for the deleteRating=1 call.
            Assert.Equal("true", Call("storebadrating", id, "dataKey=fahraufgabe&dataId=3&groupId=6&subGroupId=7&deleteRating=1"));
        }

        [Fact]
        public void StoreAdditionalDataKeepsOneValuePerField()
        {
            var id = NewLearner();
            Assert.Equal("true", Call("storeadditionaldata", id, "field=ClassesOwned&value=A1"));
            // A second value for the same field replaces the first instead of adding a row. The
            // candidate reply below shows only A2.
            Assert.Equal("true", Call("storeadditionaldata", id, "field=ClassesOwned&value=A2"));
            Assert.Equal("A2", Parse(app.Get("/request/persistance/candidate?candidateId=" + id))["AdditionalData"]["ClassesOwned"].ToString());
        }

        [Fact]
        public void RatingTaskActivationTogglesADeactivation()
        {
            var id = NewLearner();
            // With activated=0 a deactivation row whose DataId is the given id is added.
            Assert.Equal("true", Call("ratingtaskactivation", id, "dataKey=pruefungsvorbereitung&id=1&activated=0"));
            Assert.Equal("1", At(Load(id), "pruefungsvorbereitung/deaktivierungen/0/DataId").ToString());
            Assert.Equal("true", Call("ratingtaskactivation", id, "dataKey=pruefungsvorbereitung&id=1&activated=1"));
            // With activated=1 that row is removed again, leaving the deactivation list empty.
            Assert.Empty(At(Load(id), "pruefungsvorbereitung/deaktivierungen"));
        }

        [Fact]
        public void CloseEducationLevelMovesItsDataToTheHistory()
        {
            var id = NewLearner();
            // A cell store on an open level. The colon-separated dataId works as in the theory
            // rows.
            Call("store", id, "dataField=cell&dataKey=fahraufgabe&dataId=1:1:1:1&value=2");
            Assert.Equal("true", Call("closeeducationlevel", id, "examinationClassId=5&dataKey=fahraufgabe"));
            // Closing the level removes its faults from the plain load.
            Assert.Empty(At(Load(id), "fahraufgabe/fehler"));
            // history=1 brings the closed level's fault row back, with its EducationLevelId.
            var closed = At(Load(id, "&createSession=false&history=1"), "fahraufgabe/fehler").Single();
            Call("store", id, "dataField=cell&dataKey=fahraufgabe&dataId=1:1:1:1&value=1");
            var open = At(Load(id), "fahraufgabe/fehler").Single();
            // The store after closing starts a new level, so the open row has a different
            // EducationLevelId from the closed one and its own Count of 1.
            Assert.NotEqual(closed["EducationLevelId"].ToString(), open["EducationLevelId"].ToString());
            Assert.Equal("1", open["Count"].ToString());
            // history=1 returns both the closed row and the open one, which gives a count of 2.
            Assert.Equal(2, At(Load(id, "&createSession=false&history=1"), "fahraufgabe/fehler").Count());
        }

        [Fact]
        public void EducationLevelHistoryListsClosedLevelsWithTheirData()
        {
            var id = NewLearner();
            Call("store", id, "dataField=examinerendrating&dataKey=ausbildungsfahrt&value=1&DriveId=1");
            Call("store", id, "dataField=cell&dataKey=ausbildungsfahrt&dataId=1:2:1:1&value=2&DriveId=1");
            Call("store", id, "dataField=column:2&dataKey=ausbildungsfahrt&dataId=4&value=1&DriveId=1");
            Call("ratingtaskactivation", id, "dataKey=ausbildungsfahrt&id=1&activated=0&DriveId=1");
            // Before any level is closed, the history holds an empty list for the key.
            Assert.Empty(At(Parse(app.Get("/request/persistance/educationlevelhistory?candidateId=" + id + "&examinationClass=B")), "ausbildungsfahrt"));
            Call("closeeducationlevel", id, "examinationClassId=5&dataKey=ausbildungsfahrt&DriveId=1");
            // After closing, the data stored with DriveId=1 shows up as a single level. That level
            // groups the end rating, faults, column ratings and deactivations under their own
            // keys.
            var level = At(Parse(app.Get("/request/persistance/educationlevelhistory?candidateId=" + id + "&examinationClass=B")), "ausbildungsfahrt").Single();
            // Every store here passed DriveId=1, and the level reports RatingDataId=1.
            AssertFields(level, "RatingDataId=1");
            AssertFields(level["EndRating"], "ExaminerRatingId=1");
            AssertFields(level["Faults"].Single(), "ColumnId=2;Count=2");
            // The "column:2" store with dataId 4 and value 1 appears here as DataId=4 and
            // Rating=1.
            AssertFields(level["SummaryColumnRatings"].Single(), "DataId=4;Rating=1");
            AssertFields(level["Deactivations"].Single(), "DataId=1");
        }

        [Fact]
        public void CancelEndRatingsCancelsOneAreaOrTheWholeKey()
        {
            var id = NewLearner();
            Call("store", id, "dataField=examinerendrating&dataKey=ausbildungsfahrt&value=1&DriveId=1");
            Call("store", id, "dataField=examinerendrating&dataKey=ausbildungsfahrt&value=1&DriveId=2");
            Call("store", id, "dataField=examinerendrating&dataKey=fahraufgabe&value=1");
            // With groupId=1 only the end rating stored with DriveId=1 (GroupId 1) is cancelled.
            // The DriveId=2 row stays active.
            Assert.Equal("true", Call("cancelendratings", id, "dataKey=ausbildungsfahrt&groupId=1"));
            // Without groupId, every end rating of the key is cancelled.
            Assert.Equal("true", Call("cancelendratings", id, "dataKey=fahraufgabe"));
            var data = Load(id);
            // Pairs such as "1:True" are sorted, so the check does not depend on the order in
            // which the server lists the rows.
            Assert.Equal(new[] { "1:True", "2:False" }, At(data, "ausbildungsfahrt/abschluss").Select(r => r["GroupId"] + ":" + r["IsCanceled"]).OrderBy(x => x));
            Assert.Equal("True", At(data, "fahraufgabe/abschluss/0/IsCanceled").ToString());
        }

        [Fact]
        public void CloseSessionSavesTheLessonAndClosesItsLevels()
        {
            var id = NewLearner();
            Call("store", id, "dataField=ratingfinish&dataKey=fahraufgabe&dataId=1&value=2");
            // closesession takes the learner as id, not candidateId. A start of 10:00 with a
            // duration of 45 is expected to give an end of 10:45, and uebung=1 turns into
            // IsExhibition=True.
            Assert.Equal("true", app.Post("/request/persistance/closesession", "id=" + id + "&examinationClass=B&erinnerung=Kurven+ueben&unterschriftschueler=S+1&unterschriftlehrer=L&datum=2025-03-02&uebung=1&uebungzeitvon=10:00&uebungdauer=45"));
            AssertFields(Sessions(id).Single(), "Reminder=Kurven ueben;SignatureCandidate=S+1;SignatureExaminer=L;Date=2025-03-02T00:00:00;IsExhibition=True;CustomStartTimeExhibition=10:00;CustomEndTimeExhibition=10:45;DurationExhibition=45");
            // A closed lesson has a non-empty EndTime.
            Assert.NotEqual("", Sessions(id).Single()["EndTime"].ToString());
            // Closing the lesson also closes its levels, so the rating stored before no longer
            // shows in the plain load.
            Assert.Empty(At(Load(id), "fahraufgabe/bewertung/fahrtechnischerabschluss"));
            // The closed level shows up as one history entry for fahraufgabe.
            Assert.Single(At(Parse(app.Get("/request/persistance/educationlevelhistory?candidateId=" + id + "&examinationClass=B")), "fahraufgabe"));
        }

        [Fact]
        public void LessonsOpenAndCloseByTheRules()
        {
            var id = NewLearner("B,B197");
            Load(id, "");
            // The NewLearner load opened the lesson, and this second load with createSession unset
            // reuses it instead of adding one.
            Assert.Single(Sessions(id));
            // closing with nodata only ends the lesson; the next load opens a new one
            app.Post("/request/persistance/closesession", "id=" + id + "&examinationClass=B&nodata=1");
            Load(id, "");
            // The booleans follow the order of the Sessions array: the first lesson is ended, and
            // the second, opened by the load above, is still open.
            Assert.Equal(new[] { false, true }, Sessions(id).Select(s => s["EndTime"].Type == JTokenType.Null));
            // a sessionId edits that lesson and leaves the open one open
            app.Post("/request/persistance/closesession", "id=" + id + "&sessionId=" + Sessions(id)[0]["Id"] + "&examinationClass=B&erinnerung=nachgetragen&unterschriftschueler=&unterschriftlehrer=");
            Assert.Equal("nachgetragen", Sessions(id)[0]["Reminder"].ToString());
            Assert.Equal(JTokenType.Null, Sessions(id)[1]["EndTime"].Type);
            // switching between B and B197 takes the open lesson and its data along
            Call("store", id, "dataField=executed&dataKey=fahraufgabe&dataId=1&TaskId=1");
            // Loading class B197 while a B lesson is open moves that lesson and the documentation
            // just stored over to B197.
            var b197 = Load(id, "", "B197");
            Assert.Single(At(b197, "fahraufgabe/dokumentation"));
            // The open lesson now carries ExaminationClassId 18.
            Assert.Equal("18", Sessions(id)[1]["ExaminationClassId"].ToString());
            // A read of B without opening a lesson finds no documentation, because the data moved
            // with the lesson.
            Assert.Empty(At(Load(id, "&createSession=false", "B"), "fahraufgabe/dokumentation"));
            // Loading B with a lesson opened switches the open lesson back and brings the data
            // with it.
            Assert.Single(At(Load(id, "", "B"), "fahraufgabe/dokumentation"));
            // Switching classes back and forth added no lessons: still the ended one and the open
            // one.
            Assert.Equal(2, Sessions(id).Count);
        }

        [Fact]
        public void CompletionStatesFollowTheClosingRules()
        {
            var id = NewLearner();
            // documentation alone marks an area as checked, not done
            Call("store", id, "dataField=successful&dataKey=ausbildungsfahrt&dataId=1&DriveId=1");
            // The level state for the whole key is read under DataId -1.
            Assert.Equal("1", At(Load(id), "status/ausbildungsfahrt/DataId/-1").ToString());
            // a closing marker on every area (the seed has one) makes the level done
            Call("storestate", id, "examinationClassId=5&dataKey=ausbildungsfahrt&dataId=1&groupId=1&subGroupId=0&deleteState=0");
            Assert.Equal("2", At(Load(id), "status/ausbildungsfahrt/DataId/-1").ToString());
            // a driving task is done when all its subtasks are closed
            Assert.Null(Load(id)["status"]["fahraufgabe"]["DataId"]["-1"]);
            Call("storestate", id, "examinationClassId=5&dataKey=fahraufgabe&dataId=1&groupId=0&subGroupId=1&deleteState=0");
            var state = At(Load(id), "status/fahraufgabe");
            // Closing subtask 1 sets its group state to 2 and also the whole-key state under
            // DataId -1.
            Assert.Equal(new[] { "2", "2" }, new[] { "GroupId/1", "DataId/-1" }.Select(p => At(state, p).ToString()));
            // end ratings: an examiner's 1 counts, a cancelled one only as checked, an area without one as negative
            Assert.Equal("0", At(Load(id), "status/ausbildungsfahrt/EndRating/1").ToString());
            Call("store", id, "dataField=examinerendrating&dataKey=ausbildungsfahrt&value=1&DriveId=1");
            Call("store", id, "dataField=examinerendrating&dataKey=basisausbildungaufgabe&value=1");
            // ausbildungsfahrt reports end ratings per drive, here 1. basisausbildungaufgabe,
            // stored without a DriveId, reports under -1.
            Assert.Equal(new[] { "2", "2" }, new[] { "ausbildungsfahrt/EndRating/1", "basisausbildungaufgabe/EndRating/-1" }.Select(p => At(Load(id)["status"], p).ToString()));
            Call("cancelendratings", id, "dataKey=ausbildungsfahrt&groupId=1");
            Call("cancelendratings", id, "dataKey=basisausbildungaufgabe");
            // After cancelling, both end ratings drop from 2 to 1.
            Assert.Equal(new[] { "1", "1" }, new[] { "ausbildungsfahrt/EndRating/1", "basisausbildungaufgabe/EndRating/-1" }.Select(p => At(Load(id)["status"], p).ToString()));
        }

        [Fact]
        public void AnswersMistakesAsTheCodeMeans()
        {
            var id = NewLearner();
            // Send returns the response itself, so its status code can be checked. Leaving out
            // dataField ends in a server error.
            var missingField = app.Send(System.Net.Http.HttpMethod.Post, "/request/persistance/store", "candidateId=" + id + "&dataKey=fahraufgabe&dataId=1&value=1");
            Assert.Equal(HttpStatusCode.InternalServerError, missingField.StatusCode);
            // an unknown dataField stores nothing and still answers true
            Assert.Equal("true", Call("store", id, "dataField=nothing&dataKey=fahraufgabe&dataId=1&value=1"));
            // A documentationrating under an unknown dataKey answers "-1" instead of a new id.
            Assert.Equal("-1", Call("store", id, "dataField=documentationrating&dataKey=nothing&value=1"));
            // "column" without a ":type" suffix is refused with "false".
            Assert.Equal("false", Call("store", id, "dataField=column&dataKey=fahraufgabe&dataId=1&value=1"));
            // A delete under an unknown dataKey answers "false".
            Assert.Equal("false", Call("delete", id, "dataField=executed&dataKey=nothing&dataId=1&id=1"));
            var data = Load(id);
            // Neither the refused column store nor the unknown dataField store left a row behind.
            Assert.Empty(At(data, "fahraufgabe/bewertungspalte"));
            Assert.Empty(At(data, "fahraufgabe/fehler"));
            // A load without candidateId ends in a server error.
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(System.Net.Http.HttpMethod.Get, "/request/persistance/load?examinationClass=B").StatusCode);
            // storestate without a dataId also ends in a server error.
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(System.Net.Http.HttpMethod.Post, "/request/persistance/storestate", "candidateId=" + id + "&examinationClassId=5&dataKey=fahraufgabe&groupId=1&subGroupId=0&deleteState=0").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(System.Net.Http.HttpMethod.Post, "/request/persistance/closeeducationlevel", "candidateId=" + id + "&examinationClassId=5&dataKey=nothing").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(System.Net.Http.HttpMethod.Post, "/request/persistance/ratingtaskactivation", "candidateId=" + id + "&dataKey=nothing&id=1&activated=0").StatusCode);
            // storeadditionaldata without a candidateId fails the same way.
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(System.Net.Http.HttpMethod.Post, "/request/persistance/storeadditionaldata", "field=a&value=b").StatusCode);
            // An unknown method name under /request/persistance/ answers 204 No Content instead of
            // an error.
            Assert.Equal(HttpStatusCode.NoContent, app.Send(System.Net.Http.HttpMethod.Get, "/request/persistance/nothing").StatusCode);
        }
    }
}
