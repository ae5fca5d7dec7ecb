/*
 * Connects decoded web requests to the database for a candidate's learning-progress records. Each
 * public method reads values from DecodedRequestData.RequestParameter and either forwards to
 * CandidateDataSaveDbServices, CandidateDataLoadDbServices or ContentChangeDbServices, or runs its
 * own SQL against the settings, closing-marker and bad-rating tables. LoadData builds one nested
 * dictionary per education level. CalculateStateData must run after that dictionary is complete,
 * because it derives completion states from the loaded documentation, the stored closing markers
 * and the end-rating history. StoreStateData and StoreBadRating write the marker rows that
 * CalculateStateData and GetCompletedElems read back, and AddParameter is the shared helper for
 * binding command parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using protokoll.backend.Backend.Webservice;
using System.Data.Common;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Document;
using protokoll.backend.Backend.Util;

namespace lernverlauf.core.Backend.Database
{
    /// <summary>
    /// Has no fields and all members are static; the members that run SQL themselves create a fresh
    /// command from DatabaseServices.GetDbConnection on every call.
    /// </summary>
    class PersistanceDbServices
    {
        #region data modification

        /// <summary>
        /// Routes a store request by the part of the dataField parameter before the first colon, so
        /// a value such as "cell:12" selects StoreFault and the full request is passed on
        /// unchanged. A key that matches no case stores nothing and returns true.
        /// </summary>
        public static object StoreData(DecodedRequestData data)
        {
            // Without a colon the whole value is the key; the text after the colon is not read
            // here.
            string dataKey = data.RequestParameter["dataField"].Contains(":") ? data.RequestParameter["dataField"].Substring(0, data.RequestParameter["dataField"].IndexOf(":")) : data.RequestParameter["dataField"];
            switch (dataKey)
            {
                case "ratingfinish":
                case "ratingpreparation":
                    return CandidateDataSaveDbServices.StoreRating(data);
                case "executed":
                case "successful":
                    return CandidateDataSaveDbServices.StoreDocumentation(data);
                case "documentationrating":
                    return CandidateDataSaveDbServices.StoreDocumentationRating(data);
                case "column":
                case "row":
                    return CandidateDataSaveDbServices.StoreSummaryRating(data);
                case "cell":
                    return CandidateDataSaveDbServices.StoreFault(data);
                case "candidateendrating":
                case "examinerendrating":
                case "endrating":
                case "dangersendrating":
                case "endratingremarks":
                    return CandidateDataSaveDbServices.StoreEndRating(data);
                case "bemerkung":
                    return CandidateDataSaveDbServices.StoreRemarks(data);
                case "solution":
                    return CandidateDataSaveDbServices.StoreSolution(data);
            }

            return true;
        }

        /// <summary>
        /// Uses the same colon-prefix rule as StoreData but its own key names; only
        /// "dokumentationbewertung" and "bemerkung" have dedicated handlers, and every other key,
        /// including unknown ones, falls through to DeleteDocumentation.
        /// </summary>
        public static bool DeleteData(DecodedRequestData data)
        {
            string dataKey = data.RequestParameter["dataField"].Contains(":") ? data.RequestParameter["dataField"].Substring(0, data.RequestParameter["dataField"].IndexOf(":")) : data.RequestParameter["dataField"];
            switch (dataKey)
            {
                case "dokumentationbewertung":
                    return CandidateDataSaveDbServices.DeleteDocumentationRating(data);
                case "bemerkung":
                    return CandidateDataSaveDbServices.DeleteRemarks(data);
                default:
                    return CandidateDataSaveDbServices.DeleteDocumentation(data);
            }
        }

        #endregion

        #region data loading

        /// <summary>
        /// Turns request parameters into the arguments of the typed LoadData overload; candidateId
        /// is required and must convert to an int, and an empty examinationClass is replaced by the
        /// class stored for the candidate instead of being looked up by name.
        /// </summary>
        public static Dictionary<string, object> LoadData(DecodedRequestData data)
        {
            int candidateId = Convert.ToInt32(data.RequestParameter["candidateId"]);

            int examinationClassId = string.IsNullOrEmpty(data.RequestParameter["examinationClass"]) ? CandidateDataLoadDbServices.LoadCandidateClassId(candidateId) : ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]);
            // Only the presence of "history" counts, so even history=false loads the whole
            // history.
            bool loadHistory = data.RequestParameter.ContainsKey("history");
            // default for createSession is true
            bool createSession = true;
            // A given createSession goes through Convert.ToBoolean, which accepts "true" or
            // "False" in any case and throws for other text.
            if (data.RequestParameter.ContainsKey("createSession"))
            {
                createSession = Convert.ToBoolean(data.RequestParameter["createSession"]);
            }
            // A missing or empty sessionType falls back to the type of the candidate's current
            // session for this class, resolved before the typed overload creates or updates any
            // session.
            int sessionType = !data.RequestParameter.ContainsKey("sessionType") || string.IsNullOrEmpty(data.RequestParameter["sessionType"])
                ? CandidateDataLoadDbServices.GetCurrentSessionType(candidateId, examinationClassId)
                : Convert.ToInt32(data.RequestParameter["sessionType"]);

            // sessionType is always resolved at this point, so the overload's default of 0 is
            // never used from this path.
            return LoadData(candidateId, examinationClassId, loadHistory, createSession, sessionType);
        }

        /// <summary>
        /// Loads the complete candidate data
        /// </summary>
        /// <param name="candidateId">ID of the candidate</param>
        /// <param name="classId">ID of the examination class</param>
        /// <param name="loadHistory">Flag to determine if the whole history or just the latest entries</param>
        /// <param name="createSession">Flag to determine if a new session must be opened for the candidate</param>
        /// <param name="sessionType">Defines the type of the session (if created)</param>
        /// <returns>The complete candidate data</returns>
        public static Dictionary<string, object> LoadData(int candidateId, int classId, bool loadHistory, bool createSession, int sessionType = 0)
        {
            // These five levels get the full set of entries; pruefungsvorbereitung and
            // testfahrtgetriebe get empty documentation lists, and testfahrtgetriebe also gets
            // empty summary-rating lists, so every key exists for the caller even when nothing is
            // loaded.
            List<string> educationLevels = new List<string> { "pruefungsvorbereitung", "ausbildungsfahrt", "fahraufgabe", "basisausbildungaufgabe", "testfahrtgetriebe" };
            Dictionary<string, object> data = new Dictionary<string, object>();

            // Session handling comes before any read, so the records loaded below already reflect
            // any class rewrite done here.
            if (createSession)
            {
                // For class ids 5 and 18 the candidate's stored rows are first rewritten through
                // RewriteExaminationClassDataBtoB197OrB197ToB; a log entry is written only when at
                // least one row changed, and its text depends on which of the two ids was
                // requested.
                if (classId == 5 || classId == 18)
                {
                    int rowsUpdated = CandidateDataSaveDbServices.RewriteExaminationClassDataBtoB197OrB197ToB(candidateId, classId);
                    if (rowsUpdated > 0)
                    {
                        if (classId == 5)
                        {
                            LoggingServices.Log("Konvertierung von B197 -> B wurde durchgefuehrt ( " + rowsUpdated.ToString() + " Zeilen aktualisiert)" + candidateId.ToString(), LoggingServices.LogLevel.AppCenter);
                        }
                        if (classId == 18)
                        {
                            LoggingServices.Log("Konvertierung von B -> B197 wurde durchgefuehrt ( " + rowsUpdated.ToString() + " Zeilen aktualisiert)" + candidateId.ToString(), LoggingServices.LogLevel.AppCenter);
                        }
                    }
                }
                //  create a session
                CandidateDataSaveDbServices.CreateSession(candidateId, classId, sessionType, null, 0, 0);
                LoggingServices.Log("starting session for candidate " + candidateId.ToString(), LoggingServices.LogLevel.AppCenter);
            }
            else
            {
                // just update the session type
                CandidateDataSaveDbServices.UpdateSessionType(candidateId, sessionType, classId);
            }

            // The empty key holds data not tied to an education level, here the remarks.
            // CalculateStateData skips this key, so its dictionary needs none of the
            // "dokumentation" entries that every other key must carry.
            data[""] = new Dictionary<string, object>
            {
                {"bemerkungen", CandidateDataLoadDbServices.LoadRemarks(candidateId)}
            };
            // CalculateStateData later casts "dokumentation" and "dokumentationbewertung" to
            // List<CandidateDocumentation> and "abschlusshistory" to List<CandidateEndRating>, so
            // swapping these entries for other types breaks the status calculation. "abschluss"
            // follows loadHistory, while "abschlusshistory" always loads the full history.
            foreach (string educationLevel in educationLevels)
            {
                data[educationLevel] = new Dictionary<string, object>
                {
                    { "dokumentation", educationLevel == "pruefungsvorbereitung" || educationLevel == "testfahrtgetriebe" ? new List<CandidateDocumentation>() : CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, educationLevel, false) },
                    { "dokumentationbewertung", educationLevel == "pruefungsvorbereitung" || educationLevel == "testfahrtgetriebe" ? new List<CandidateDocumentation>() : CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, educationLevel) },
                    { "bewertungspalte",  educationLevel == "testfahrtgetriebe" ? new List<CandidateSummaryRating>() : CandidateDataLoadDbServices.LoadSummaryRatings(candidateId, classId, educationLevel, true, loadHistory)},
                    { "bewertungreihe", educationLevel == "testfahrtgetriebe" ? new List<CandidateSummaryRating>() : CandidateDataLoadDbServices.LoadSummaryRatings(candidateId, classId, educationLevel, false, loadHistory)},
                    { "bewertung", CandidateDataLoadDbServices.LoadRatings(candidateId, classId, educationLevel, loadHistory)},
                    { "fehler", CandidateDataLoadDbServices.LoadFaults(candidateId, classId, educationLevel, loadHistory)},
                    { "abschluss", CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, educationLevel, loadHistory, false)},
                    { "abschlusshistory", CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, educationLevel, true, false)},
                    { "deaktivierungen", CandidateDataLoadDbServices.LoadRatingDeactivations(candidateId, classId, educationLevel)},
                };
            }
            ((Dictionary<string, object>)data["fahraufgabe"])["loesungen"] = CandidateDataLoadDbServices.LoadSolutions(candidateId, classId, "fahraufgabe");
            ((Dictionary<string, object>)data["ausbildungsfahrt"])["loesungen"] = CandidateDataLoadDbServices.LoadSolutions(candidateId, classId, "ausbildungsfahrt");
	        // special underlying data for overview document
            data["grundfahraufgabe"] = new Dictionary<string, object>
            {
                { "dokumentation", CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "grundfahraufgabe", false) },
                { "dokumentationbewertung", CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "grundfahraufgabe") }
            };
            // Like grundfahraufgabe, this key carries only documentation and documentation
            // ratings. Because it has no "abschlusshistory", CalculateStateData derives its state
            // from documentation and closing markers alone.
            data["fahrtechnischevorbereitung"] = new Dictionary<string, object>
            {
                { "dokumentation", CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahrtechnischevorbereitung", false) },
                { "dokumentationbewertung", CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "fahrtechnischevorbereitung") }
            };
            data["fahrtechnischerabschluss"] = new Dictionary<string, object>
            {
                { "dokumentation", CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahrtechnischerabschluss", false) },
                { "dokumentationbewertung", CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "fahrtechnischerabschluss") }
            };
            // Must run after every level key is filled and before "status" and "completion" are
            // added, because CalculateStateData iterates all keys of data and casts each non-empty
            // one to a level dictionary.
            data["status"] = CalculateStateData(data, candidateId, classId);
            // The completion figures come from the candidate's rows in schueler_fahrstunden and do
            // not depend on the class or session chosen above.
            data["completion"] = new Dictionary<string, Dictionary<int, List<CompletionData>>>
            {
                { "sonderfahrten", CalculateCompletionData("sonderfahrten", candidateId) }
            };

            return data;
        }

        /// <summary>
        /// Loads the education level rating for the complete candidate data
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>The complete candidate data</returns>
        public static Dictionary<string, List<CandidateEducationLevelRating>> LoadEducationLevelRatingHistory(DecodedRequestData data)
        {
            // Both candidateId and examinationClass are taken as given here; unlike LoadData,
            // there is no fallback to the candidate's stored class when examinationClass is empty.
            return LoadEducationLevelRatingHistory(Convert.ToInt32(data.RequestParameter["candidateId"]), ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]));
        }

        /// <summary>
        /// Loads the education level rating for the complete candidate data
        /// </summary>
        /// <param name="candidateId">Id of the candidate</param>
        /// <param name="classId">Id of the examination class</param>
        /// <returns>The complete candidate data</returns>
        public static Dictionary<string, List<CandidateEducationLevelRating>> LoadEducationLevelRatingHistory(int candidateId, int classId)
        {
            // For each level, every child list is loaded once with history and then distributed to
            // the matching rating records in memory, rather than queried per record.
            List<string> educationLevels = new List<string> { "basisausbildungaufgabe", "fahraufgabe", "ausbildungsfahrt", "pruefungsvorbereitung", "testfahrtgetriebe"};
            Dictionary<string, List<CandidateEducationLevelRating>> result = new Dictionary<string, List<CandidateEducationLevelRating>>();

            foreach (string educationLevel in educationLevels)
            {
                List<CandidateEducationLevelRating> candidateEducationLevelRatings = CandidateDataLoadDbServices.LoadEducationLevelRatings(candidateId, classId, educationLevel);
                // testfahrtgetriebe gets no summary ratings here, matching the empty lists
                // LoadData uses for that level.
                List<CandidateSummaryRating> columnSummaryRatings = educationLevel == "testfahrtgetriebe" ? new List<CandidateSummaryRating>() : CandidateDataLoadDbServices.LoadSummaryRatings(candidateId, classId, educationLevel, true, true);
                List<CandidateSummaryRating> rowSummaryRatings = educationLevel == "testfahrtgetriebe" ? new List<CandidateSummaryRating>() : CandidateDataLoadDbServices.LoadSummaryRatings(candidateId, classId, educationLevel, false, true);
                List<CandidateFault> faults = CandidateDataLoadDbServices.LoadFaults(candidateId, classId, educationLevel, true);
                List<CandidateEndRating> endRatings = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, educationLevel, true, false);
                List<CandidateRatingDeactivation> deactivations = CandidateDataLoadDbServices.LoadRatingDeactivations(candidateId, classId, educationLevel);
                // The returned dictionary must contain "fahrtechnischevorbereitung" and
                // "fahrtechnischerabschluss", which are indexed directly below and throw
                // KeyNotFoundException when absent.
                Dictionary<string, List<CandidateRating>> ratings = CandidateDataLoadDbServices.LoadRatings(candidateId, classId, educationLevel, true);

                foreach (CandidateEducationLevelRating candidateEducationLevelRating in candidateEducationLevelRatings)
                {
                    // An entry belongs to a level rating when its RatingDataId equals that
                    // rating's RatingDataId and its EducationLevelId equals the rating's Id.
                    // EndRating keeps only the first match and stays null when none matches.
                    candidateEducationLevelRating.EndRating = endRatings.FirstOrDefault(x => x.RatingDataId == candidateEducationLevelRating.RatingDataId && x.EducationLevelId == candidateEducationLevelRating.Id);
                    candidateEducationLevelRating.SummaryColumnRatings = columnSummaryRatings.Where(x => x.RatingDataId == candidateEducationLevelRating.RatingDataId && x.EducationLevelId == candidateEducationLevelRating.Id).ToList();
                    candidateEducationLevelRating.SummaryRowRatings = rowSummaryRatings.Where(x => x.RatingDataId == candidateEducationLevelRating.RatingDataId && x.EducationLevelId == candidateEducationLevelRating.Id).ToList();
                    candidateEducationLevelRating.Faults = faults.Where(x => x.RatingDataId == candidateEducationLevelRating.RatingDataId && x.EducationLevelId == candidateEducationLevelRating.Id).ToList();
                    // Deactivations and the two drive-rating lists match on EducationLevelId
                    // alone, so every rating record with the same Id receives the same entries.
                    candidateEducationLevelRating.Deactivations = deactivations.Where(x => x.EducationLevelId == candidateEducationLevelRating.Id).ToList();
                    candidateEducationLevelRating.DrivePreparationRatings = ratings["fahrtechnischevorbereitung"].Where(x => x.EducationLevelId == candidateEducationLevelRating.Id).ToList();
                    candidateEducationLevelRating.DriveFinishRatings = ratings["fahrtechnischerabschluss"].Where(x => x.EducationLevelId == candidateEducationLevelRating.Id).ToList();
                }

                // Sorting happens after assignment and is ascending by Time, so each level's
                // history reads from oldest to newest.
                candidateEducationLevelRatings.Sort((a, b) => a.Time.CompareTo(b.Time));
                result.Add(educationLevel, candidateEducationLevelRatings);
            }

            return result;
        }

        /// <summary>
        /// Builds the completion rows returned under "sonderfahrten" from all of the candidate's
        /// rows. Key 1 sums overland minutes, key 2 motorway minutes and key 3 night minutes, and
        /// each sum is compared with its required total. Keys 1 and 2 also get a second entry,
        /// completed once any single row reaches 90 minutes in that category.
        /// </summary>
        private static Dictionary<int, List<CompletionData>> CalculateCompletionData(string dataKey, int candidateId)
        {
            var result = new Dictionary<int, List<CompletionData>>();

            var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "select * from schueler_fahrstunden where schueler_id = " + candidateId;
            var reader = command.ExecuteReader();
            // Indices 1, 2 and 3 hold overland, motorway and night, as the loop below fills them,
            // and the same indices become the keys of the result.
            Dictionary<int,int> times = new Dictionary<int,int> { { 1, 0 }, { 2, 0 }, { 3, 0 } };
            Dictionary<int, int> numbers = new Dictionary<int,int> { { 1, 0 }, { 2, 0 }, { 3, 0 } };
            // Required totals in minutes; the checks use >=, so exactly 225 overland minutes
            // already count as complete.
            int overlandMinutesNeeded = 225;
            int motorwayMinutesNeeded = 180;
            int nightMinutesNeeded = 135;
            // The lower totals apply only when ClassesOwned contains "A1" or "A2" anywhere in its
            // text and the examination class is exactly "A" or "A2". A null ClassesOwned makes
            // both comparisons false through the null-conditional operator, so the default totals
            // remain.
            if (candidate.AdditionalData.ContainsKey("ClassesOwned") && (candidate.AdditionalData["ClassesOwned"]?.IndexOf("A1") >= 0 || candidate.AdditionalData["ClassesOwned"]?.IndexOf("A2") >= 0) && (candidate.ExaminationClass == "A" || candidate.ExaminationClass == "A2"))
            {
                overlandMinutesNeeded = 135;
                motorwayMinutesNeeded = 90;
                nightMinutesNeeded = 45;
            }
            while (reader.Read())
            {
                // A NULL duration counts as 0 minutes, which adds nothing to the sum and never
                // reaches the 90-minute mark.
                int overland = reader["ueberlanddauer"] != DBNull.Value ? Convert.ToInt32(reader["ueberlanddauer"]) : 0;
                int night = reader["nachtdauer"] != DBNull.Value ? Convert.ToInt32(reader["nachtdauer"]) : 0;
                int motorway = reader["autobahndauer"] != DBNull.Value ? Convert.ToInt32(reader["autobahndauer"]) : 0;
                times[1] += overland;
                times[2] += motorway;
                times[3] += night;
                // Counts rows that reach 90 minutes on their own. For example, overland durations
                // of 90, 60 and 80 give a sum of 230, which is complete against 225, and a count
                // of 1, which also completes the second entry.
                numbers[1] += (overland >= 90) ? 1 : 0;
                numbers[2] += (motorway >= 90) ? 1 : 0;
                numbers[3] += (night >= 90) ? 1 : 0;
            }
            reader.Close();

            // Captions embed the HTML entity for the summation sign, which shows as that sign only
            // where the text is interpreted as HTML; night (key 3) has only the sum entry.
            result.Add(1, new List<CompletionData> { new CompletionData { Caption = "&sum; " + times[1] + " min", IsCompleted = times[1] >= overlandMinutesNeeded }, new CompletionData { Caption = numbers[1] + " x 90 min", IsCompleted = numbers[1] >= 1 } });
            result.Add(2, new List<CompletionData> { new CompletionData { Caption = "&sum; " + times[2] + " min", IsCompleted = times[2] >= motorwayMinutesNeeded }, new CompletionData { Caption = numbers[2] + " x 90 min", IsCompleted = numbers[2] >= 1 } });
            result.Add(3, new List<CompletionData> { new CompletionData { Caption = "&sum; " + times[3] + " min", IsCompleted = times[3] >= nightMinutesNeeded } });


            return result;
        }

        /// <summary>
        /// Returns the minutes from start to end, both given in hours:minutes form. For "9:50" to
        /// "11:10", the end minutes are smaller, so an hour is borrowed: 60 - 50 + 10 = 20, the end
        /// hour becomes 10, and (10 - 9) * 60 adds 60, giving 80.
        /// </summary>
        public static int CalculateMinutes(string start, string end)
        {
            int minutes = 0;
            try
            {
                // Null or empty input yields 0. Any parse failure, such as a value without a colon
                // that makes index 1 out of range, is swallowed by the empty catch and also yields
                // 0.
                if (!string.IsNullOrEmpty(start) && !string.IsNullOrEmpty(end))
                {
                    var startTimeParts = start.Split(':');
                    var endTimeParts = end.Split(':');

                    int startHours = int.Parse(startTimeParts[0]);
                    int startMinutes = int.Parse(startTimeParts[1]);
                    int endHours = int.Parse(endTimeParts[0]);
                    int endMinutes = int.Parse(endTimeParts[1]);

                    if (endMinutes < startMinutes)
                    {
                        minutes = 60 - startMinutes + endMinutes;
                        endHours--;
                    }
                    else
                    {
                        minutes = endMinutes - startMinutes;
                    }
                    // No wrap past midnight is applied, so an end time earlier than the start
                    // yields a negative count.
                    minutes += (endHours - startHours) * 60;
                }
            }
            catch(Exception)
            {
            }
            return minutes;
        }

        /// <summary>
        /// Calculate the completing state for the complete candidate data
        /// </summary>
        /// <param name="data">The complete candidate data</param>
        /// <returns>The candidate data extended with the completing state</returns>
        private static Dictionary<string, Dictionary<string, Dictionary<int, int>>> CalculateStateData(Dictionary<string, object> data, int candidateId, int classId)
        {
            Dictionary<string, Dictionary<string, Dictionary<int, int>>> states = new Dictionary<string, Dictionary<string, Dictionary<int, int>>>();
            // Content is loaded for the class stored on the candidate, not for the classId
            // argument. It supplies the task and area lists that the closing rules below iterate.
            FrontendContentData contentData = ContentDbServices.GetFrontendContentData(false, CandidateDataLoadDbServices.LoadCandidateClassId(candidateId), candidateId);

            // Any documentation marks its data, group and subgroup as Checked, and marks the
            // level itself as started (-1).
            foreach(string key in data.Keys)
            {
                // The empty key holding remarks is skipped; every other key must map to a
                // dictionary with a "dokumentation" list, or the casts below throw.
                if (key != "")
                {
                    states[key] = new Dictionary<string, Dictionary<int, int>> { {"DataId", new Dictionary<int, int>() }, {"GroupId", new Dictionary<int, int>() }, {"SubGroupId", new Dictionary<int, int>() }, { "EndRating", new Dictionary<int, int>() } };
                    foreach (var doc in (List<CandidateDocumentation>)((Dictionary<string, object>)data[key])["dokumentation"])
                    {
                        states[key]["DataId"][doc.DataId] = (int)CompletionState.Checked;
                        states[key]["DataId"][-1] = (int)CompletionState.Checked;
                        states[key]["GroupId"][doc.GroupId] = (int)CompletionState.Checked;
                        states[key]["SubGroupId"][doc.SubGroupId] = (int)CompletionState.Checked;
                    }
                    // A record in either list marks the same three maps in the same way, so
                    // documentation or a documentation rating alone is enough to mark an item
                    // Checked.
                    if (((Dictionary<string, object>)data[key]).ContainsKey("dokumentationbewertung"))
                    {
                        foreach (var doc in (List<CandidateDocumentation>)((Dictionary<string, object>)data[key])["dokumentationbewertung"])
                        {
                            states[key]["DataId"][doc.DataId] = (int)CompletionState.Checked;
                            states[key]["DataId"][-1] = (int)CompletionState.Checked;
                            states[key]["GroupId"][doc.GroupId] = (int)CompletionState.Checked;
                            states[key]["SubGroupId"][doc.SubGroupId] = (int)CompletionState.Checked;
                        }
                    }
                }
            }

            // The closing markers are read after the documentation so that they override the
            // Checked values with Closed. Markers for keys not present in data create their own
            // entry.
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "select * from schueler_abschlussmarkierungen where schueler_id = " + candidateId + " and klasse_id = " + classId;
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string dataKey = Convert.ToString(reader["datakey"]);
                // A marker whose datakey is not a loaded level gets a fresh set of four maps, so
                // it still appears in the result.
                if (!states.ContainsKey(dataKey))
                {
                    states[dataKey] = new Dictionary<string, Dictionary<int, int>> { { "DataId", new Dictionary<int, int>() }, { "GroupId", new Dictionary<int, int>() }, { "SubGroupId", new Dictionary<int, int>() }, { "EndRating", new Dictionary<int, int>() } };
                }

                // -1 is set to Checked first, then the marker's own data, group and subgroup ids
                // become Closed. Only for fahrtechnischevorbereitung and fahrtechnischerabschluss
                // is -1 itself raised to Closed.
                states[dataKey]["DataId"][-1] = (int)CompletionState.Checked;
                states[dataKey]["DataId"][Convert.ToInt32(reader["dataid"])] = (int)CompletionState.Closed;
                states[dataKey]["GroupId"][Convert.ToInt32(reader["groupid"])] = (int)CompletionState.Closed;
                states[dataKey]["SubGroupId"][Convert.ToInt32(reader["subgroupid"])] = (int)CompletionState.Closed;

                if (dataKey == "fahrtechnischevorbereitung" || dataKey == "fahrtechnischerabschluss")
                {
                    states[dataKey]["DataId"][-1] = (int)CompletionState.Closed;
                }
            }
            reader.Close();

            // Then the end-rating history and the per-level closing rules are evaluated. This
            // relies on the numeric order of CompletionState, since values are compared with < and
            // >=.
            foreach (var key in data.Keys)
            {
                // Only level dictionaries with "abschlusshistory" are processed; from LoadData
                // these are the five main levels, not grundfahraufgabe or the two fahrtechnisch
                // keys.
                if (key != "" && ((Dictionary<string, object>)data[key]).ContainsKey("abschlusshistory"))
                {
                    // Ratings are applied in list order, so for the same id a later history entry
                    // overwrites an earlier one.
                    foreach (var rating in (List<CandidateEndRating>)((Dictionary<string, object>)data[key])["abschlusshistory"])
                    {
                        switch (key)
                        {
                            case "ausbildungsfahrt":
                                // For ausbildungsfahrt, the state is written under both the
                                // rating's DataId and its GroupId. Only an examiner rating id of 1
                                // that is not canceled yields CheckedWithExaminerRating.
                                states[key]["EndRating"][rating.DataId] = (rating.ExaminerRatingId == 1 && !rating.IsCanceled) ? (int)CompletionState.CheckedWithExaminerRating : (int)CompletionState.Checked;
                                states[key]["EndRating"][rating.GroupId] = (rating.ExaminerRatingId == 1 && !rating.IsCanceled) ? (int)CompletionState.CheckedWithExaminerRating : (int)CompletionState.Checked;
                                break;
                            default:
                                // Other levels keep one overall end-rating state at -1, where
                                // either an examiner rating id or a rating id of 1, when not
                                // canceled, counts.
                                states[key]["EndRating"][-1] = ((rating.ExaminerRatingId == 1 || rating.RatingId == 1) && !rating.IsCanceled) ? (int)CompletionState.CheckedWithExaminerRating : (int)CompletionState.Checked;
                                break;
                        }
                    }

                    // Runs for every key with history but always writes into ausbildungsfahrt's
                    // EndRating map and only fills areas still missing, so repeated runs change
                    // nothing. Areas without any end rating become NegativeCheck. This step
                    // depends on states containing "ausbildungsfahrt", which LoadData always
                    // provides.
                    foreach (var area in contentData.EducationDriveAreas)
                    {
                        if (!states["ausbildungsfahrt"]["EndRating"].ContainsKey(area.Id))
                        {
                            states["ausbildungsfahrt"]["EndRating"][area.Id] = (int)CompletionState.NegativeCheck;
                        }
                    }
                }

                // The rules below raise -1 in DataId to CheckedWithExaminerRating when every
                // required item is at least CheckedWithExaminerRating and not
                // CheckedWithNegativeExaminerRating; keys without a case keep their states.
                switch (key)
                {
                    case "fahraufgabe":
                        bool allClosed = true;
                        foreach (DrivingTask task in contentData.DrivingTasks)
                        {
                            // A task with no subtasks at all can never close, so it keeps the
                            // whole level open. A task whose subtasks are all templates counts as
                            // closed, because Count includes templates but the check below skips
                            // them. With an empty task list, allClosed stays true.
                            bool closed = task.SubTasks.Count >= 1;
                            // A group state that already passes the rule closes the task without
                            // looking at its subtasks; otherwise every non-template subtask must
                            // pass on its own SubGroupId state.
                            if (!states[key]["GroupId"].ContainsKey(task.Id) || states[key]["GroupId"][task.Id] < (int)CompletionState.CheckedWithExaminerRating || states[key]["GroupId"][task.Id] == (int)CompletionState.CheckedWithNegativeExaminerRating)
                            {
                                foreach (DrivingSubTask subTask in task.SubTasks.Where(x => !x.IsTemplate))
                                {
                                    if (!states[key]["SubGroupId"].ContainsKey(subTask.Id) || states[key]["SubGroupId"][subTask.Id] < (int)CompletionState.CheckedWithExaminerRating || states[key]["SubGroupId"][subTask.Id] == (int)CompletionState.CheckedWithNegativeExaminerRating)
                                    {
                                        closed = false;
                                    }
                                }
                            }
                            // A closed task is raised to CheckedWithExaminerRating, except when a
                            // closing marker already set it to Closed, which is kept.
                            if (closed && (!states[key]["GroupId"].ContainsKey(task.Id) || states[key]["GroupId"][task.Id] != (int)CompletionState.Closed))
                            {
                                states[key]["GroupId"][task.Id] = (int)CompletionState.CheckedWithExaminerRating;
                            }
                            allClosed = allClosed && closed;
                        }
                        // Tasks are raised one by one above even when the level as a whole stays
                        // open.
                        if (allClosed)
                        {
                            states[key]["DataId"][-1] = (int)CompletionState.CheckedWithExaminerRating;
                        }
                        break;
                    case "ausbildungsfahrt":
                        bool allAreasClosed = true;
                        foreach (EducationDriveArea area in contentData.EducationDriveAreas)
                        {
                            // Each area needs a passing GroupId state. The && chain stays false
                            // after the first failing area, and an empty area list leaves the
                            // level complete.
                            allAreasClosed = allAreasClosed && states[key]["GroupId"].ContainsKey(area.Id) && states[key]["GroupId"][area.Id] >=  (int)CompletionState.CheckedWithExaminerRating && states[key]["GroupId"][area.Id] != (int)CompletionState.CheckedWithNegativeExaminerRating;
                        }
                        if (allAreasClosed)
                        {
                            states[key]["DataId"][-1] = (int)CompletionState.CheckedWithExaminerRating;
                        }
                        break;
                    case "grundfahraufgabe":
                        bool allBasicAreasClosed = true;
                        foreach (BasicDrivingTaskArea area in contentData.BasicDrivingTaskAreas)
                        {
                            // Relies only on GroupId states built from grundfahraufgabe's
                            // documentation and closing markers, since this key has no end-rating
                            // history.
                            if (!states[key]["GroupId"].ContainsKey(area.Id) || states[key]["GroupId"][area.Id] < (int)CompletionState.CheckedWithExaminerRating || states[key]["GroupId"][area.Id] == (int)CompletionState.CheckedWithNegativeExaminerRating)
                            {
                                allBasicAreasClosed = false;
                            }
                        }
                        if (allBasicAreasClosed)
                        {
                            states[key]["DataId"][-1] = (int)CompletionState.CheckedWithExaminerRating;
                        }
                        break;
                    case "basisausbildungaufgabe":
                        bool allBaseTasksClosed = true;
                        foreach (BaseEducationTask task in contentData.BaseEducationTasks)
                        {
                            allBaseTasksClosed = allBaseTasksClosed && states[key]["GroupId"].ContainsKey(task.Id) && states[key]["GroupId"][task.Id] >= (int)CompletionState.CheckedWithExaminerRating && states[key]["GroupId"][task.Id] != (int)CompletionState.CheckedWithNegativeExaminerRating;
                        }
                        if (allBaseTasksClosed)
                        {
                            states[key]["DataId"][-1] = (int)CompletionState.CheckedWithExaminerRating;
                        }
                            break;
                }
            }

            return states;
        }

        /// <summary>
        /// Returns one int per closing marker of the candidate, class and data key, read from
        /// dataColumn (groupid by default); duplicates are kept and no order is imposed. dataColumn
        /// is used as a reader column name, so it must name a column of the marker table.
        /// </summary>
        public static List<int> GetCompletedElems(int candidateId, int classId, string dataKey, string dataColumn = "groupid")
        {
            var result = new List<int>();
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "select * from schueler_abschlussmarkierungen where schueler_id = " + candidateId + " and klasse_id = " + classId + " and datakey = @dataKey";
            AddParameter(command, "@dataKey", dataKey);
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(Convert.ToInt32(reader[dataColumn]));
            }
            reader.Close();
            return result;
        }

        #endregion

        #region general

        /// <summary>
        /// Used by every parameterised query in this class; a null value is bound as DBNull.Value
        /// so the database receives NULL.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Stores a setting
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if setting was stored, else false</returns>
        public static bool StoreSetting(DecodedRequestData data)
        {
            return StoreSetting(data.RequestParameter["key"], data.RequestParameter["value"]);
        }

        public static bool StoreSetting(string key, string value)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            AddParameter(command, "@key", key);
            command.CommandText = "delete from einstellungen where schluessel = @key";
            command.ExecuteNonQuery();
            AddParameter(command, "@value", value);
            command.CommandText = "insert into einstellungen(schluessel, wert) values(@key, @value)";
            command.ExecuteNonQuery();
            return true;
        }

        /// <summary>
        /// Store state data
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if setting was stored, else false</returns>
        public static bool StoreStateData(DecodedRequestData data)
        {
            // Toggles one closing marker. Any existing row for the same candidate, class, key and
            // three ids is removed first, so repeating a store never duplicates it, and a new row
            // is inserted unless deleteState is "1". These rows become Closed states in
            // CalculateStateData and ids in GetCompletedElems.
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            AddParameter(command, "@candidateId", Convert.ToInt32(data.RequestParameter["candidateId"]));
            AddParameter(command, "@examinationClassId", Convert.ToInt32(data.RequestParameter["examinationClassId"]));
            AddParameter(command, "@dataKey", data.RequestParameter["dataKey"]);
            AddParameter(command, "@dataId", Convert.ToInt32(data.RequestParameter["dataId"]));
            AddParameter(command, "@groupId", Convert.ToInt32(data.RequestParameter["groupId"]));
            AddParameter(command, "@subGroupId", Convert.ToInt32(data.RequestParameter["subGroupId"]));
            command.CommandText = "delete from schueler_abschlussmarkierungen where schueler_id = @candidateId and klasse_id = @examinationClassId and datakey = @dataKey and dataid = @dataId and groupid = @groupId and subgroupid = @subGroupId";
            command.ExecuteNonQuery();
            if (data.RequestParameter["deleteState"] != "1")
            {
                command.CommandText = "insert into schueler_abschlussmarkierungen(schueler_id, klasse_id, datakey, dataid, groupid, subgroupid) values(@candidateId, @examinationClassId, @dataKey, @dataId, @groupId, @subGroupId)";
                command.ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>
        /// Store state data
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if setting was stored, else false</returns>
        public static bool StoreBadRating(DecodedRequestData data)
        {
            // Records or removes a bad rating for one element. Both deletes match without a class
            // id, so the element's closing markers are removed for every class of the candidate
            // and none is written back. The bad rating itself is inserted again unless
            // deleteRating is "1".
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            AddParameter(command, "@candidateId", Convert.ToInt32(data.RequestParameter["candidateId"]));
            AddParameter(command, "@dataKey", data.RequestParameter["dataKey"]);
            AddParameter(command, "@dataId", Convert.ToInt32(data.RequestParameter["dataId"]));
            AddParameter(command, "@groupId", Convert.ToInt32(data.RequestParameter["groupId"]));
            AddParameter(command, "@subGroupId", Convert.ToInt32(data.RequestParameter["subGroupId"]));
            command.CommandText = "delete from schueler_schlechtbewertungen where schueler_id = @candidateId and datakey = @dataKey and dataid = @dataId and groupid = @groupId and subgroupid = @subGroupId";
            command.ExecuteNonQuery();
            command.CommandText = "delete from schueler_abschlussmarkierungen where schueler_id = @candidateId and datakey = @dataKey and dataid = @dataId and groupid = @groupId and subgroupid = @subGroupId";
            command.ExecuteNonQuery();
            if (data.RequestParameter["deleteRating"] != "1")
            {
                command.CommandText = "insert into schueler_schlechtbewertungen(schueler_id, datakey, dataid, groupid, subgroupid) values(@candidateId, @dataKey, @dataId, @groupId, @subGroupId)";
                command.ExecuteNonQuery();
            }
            return true;
        }
        public static bool CancelEndRatings(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.CancelEndRatings(data);
            
        }

        /// <summary>
        /// Loads a setting
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>The value of the setting, or empty string if setting was not found</returns>
        public static string LoadSetting(DecodedRequestData data)
        {
            return LoadSetting(data.RequestParameter["key"]);
        }

        /// <summary>
        /// Returns the value from the first row read, or the initial value when no row exists or
        /// any error occurs; errors are logged at Critical level instead of being thrown.
        /// </summary>
        public static string LoadSetting(string key)
        {
            var value = "";
            try
            {
                var command = DatabaseServices.GetDbConnection().CreateCommand();
                command.CommandText = "select * from einstellungen where schluessel = @key";
                AddParameter(command, "@key", key);
                var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    value = Convert.ToString(reader["wert"]);
                }
                reader.Close();
            }
            catch(Exception e)
            {
                LoggingServices.Log("error getting setting " + key + " - " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Critical);
            }
            return value;
        }

        /// <summary>
        /// Loads all settings
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>All settingss</returns>
        public static Dictionary<string, string> LoadSettings(DecodedRequestData data)
        {
            // Keys are written through the indexer, so if two rows share a key, the one read last
            // wins.
            Dictionary<string, string> result = new Dictionary<string, string>();
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "select * from einstellungen";
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result[Convert.ToString(reader["schluessel"])] = Convert.ToString(reader["wert"]);
            }
            reader.Close();
            return result;
        }
        #endregion

        #region candidate settings

        /// <summary>
        /// Loads the list of current candidates, ordered by lastname and firstname
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>List of candidates</returns>
        public static List<Candidate> LoadCandidateList(DecodedRequestData data)
        {
            return CandidateDataLoadDbServices.LoadCandidateList(true);
        }

        public static Candidate LoadCandidate(DecodedRequestData data)
        {
            // int.Parse throws for a null or non-numeric candidateId, whereas Convert.ToInt32,
            // used elsewhere, returns 0 for null.
            return CandidateDataLoadDbServices.LoadCandidate(int.Parse(data.RequestParameter["candidateId"]));
        }

        /// <summary>
        /// Stores a candidate settings
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if candidate was stored, else false</returns>
        public static bool StoreCandidate(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.StoreCandidate(data);
        }

        /// <summary>
        /// Deletes a candidate
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if candidate was deleted, else false</returns>
        public static bool DeleteCandidate(DecodedRequestData data)
        {
           return CandidateDataSaveDbServices.DeleteCandidate(Convert.ToInt32(data.RequestParameter["id"]));
        }
        #endregion



        #region examiner settings

        /// <summary>
        /// Loads the list of examiners
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>List of examiners</returns>
        public static List<Examiner> LoadExaminerList(DecodedRequestData data)
        {
            return CandidateDataLoadDbServices.LoadExaminerList();
        }

        /// <summary>
        /// Stores a examiner settings
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if examiner was stored, else false</returns>
        public static bool StoreExaminer(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.StoreExaminer(data);
        }

        /// <summary>
        /// Deletes a examiner
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if examiner was deleted, else false</returns>
        public static bool DeleteExaminer(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.DeleteExaminer(Convert.ToInt32(data.RequestParameter["id"]));
        }

        #endregion

        #region content settings

        public static bool CreateElement(DecodedRequestData data)
        {
            return ContentChangeDbServices.CreateElement(data);
        }
        public static bool EditElement(DecodedRequestData data)
        {
            return ContentChangeDbServices.EditElement(data);
        }
        public static bool DeleteElement(DecodedRequestData data)
        {
            return ContentChangeDbServices.DeleteElement(data);
        }

        /// <summary>
        /// Close the current session for the candidate
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if the session was closed, else false</returns>
        public static bool CloseCurrentSession(DecodedRequestData data)
        {
            // Session data is saved first. If the configuration setting cacheoverview is
            // non-empty, the overview document is then generated for the class of the candidate's
            // current session and cached, before this method calls CloseCurrentSession.
            bool result = CandidateDataSaveDbServices.SaveSessionData(data);

            // Store a copy of the overview document
            if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("cacheoverview")))
            {
                var docData = ImprovedOverviewDocument.GenerateDocument(int.Parse(data.RequestParameter["id"]), CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(int.Parse(data.RequestParameter["id"])));
                DocumentDbServices.CacheOverviewDocument(int.Parse(data.RequestParameter["id"]), docData);
            }

            LoggingServices.Log("closing session for candidate " + data.RequestParameter["id"], LoggingServices.LogLevel.AppCenter);

            int examinationClassId = ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]);
            return result || CandidateDataSaveDbServices.CloseCurrentSession(Convert.ToInt32(data.RequestParameter["id"]), examinationClassId);
        }

        /// <summary>
        /// Loads the currently stored examiner for quick select
        /// </summary>
        /// <returns>Examiner object</returns>
        public static Examiner GetCurrentExaminer()
        {
            // Compares each examiner's id, as text, with the currentexaminer setting; List.Find
            // returns null when no examiner matches.
            return CandidateDataLoadDbServices.LoadExaminerList().Find(x => x.Id.ToString() == PersistanceDbServices.LoadSetting("currentexaminer"));
        }

        public static bool StoreAdditionalData(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.StoreAdditionalData(data);
        }

        public static bool CloseCurrentEducationLevel(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.CloseCurrentEducationLevel(data);
        }
        public static bool FinishCandidate(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.FinishCandidate(data);
        }
        public static bool ReactivateCandidate(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.ReactivateCandidate(data);
        }

        public static bool SetActivation(DecodedRequestData data)
        {
            return ContentChangeDbServices.SetActivation(data);
        }

        /// <summary>
        /// Sets/unsets the state of a summary element to deactivated
        /// </summary>
        /// <param name="data">Query string parameters</param>
        /// <returns>True if settings was stored, else false</returns>
        public static bool SetRatingTaskActivation(DecodedRequestData data)
        {
            return CandidateDataSaveDbServices.SetRatingTaskActivation(data);
        }
        #endregion
    }
}
