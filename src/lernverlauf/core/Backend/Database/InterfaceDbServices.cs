/*
 * Moves candidate (schueler) and examiner (fahrlehrer) records between the local SQLite database
 * and the JSON and list formats used for synchronization. ImportCandidates inserts or updates a
 * candidate list by identifier inside one transaction, then merges each candidate's incoming
 * serialized data with its current local data. GetCandidateDataAsJson writes all of a candidate's
 * schueler_* rows, plus the eigeneelemente rows it references, as one JSON object keyed by table
 * name. InsertCandidateTableDataJson reads that shape back, replacing the candidate's rows table
 * by table and shifting row ids past the ids already in use. The transferstatus column on schueler
 * decides which candidates are sent (-1) or count as synced, and downloading sets it to 0. Every
 * method gets its connection from DatabaseServices.GetDbConnection.
 */
using Newtonsoft.Json;
using protokoll.backend.Backend.Util;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace lernverlauf.core.Backend.Database
{
    /// <summary>
    /// Holds no state of its own; every method works on the connection from
    /// DatabaseServices.GetDbConnection, and the methods that open a transaction attach their
    /// reused command object to it.
    /// </summary>
    public class InterfaceDbServices
    {
        /// <summary>
        /// Importiert eine Liste von Kandidaten in die Datenbank bzw. aktualisiert diese.
        /// </summary>
        /// <param name="candidates"></param>
        /// <returns></returns>
        public static int ImportCandidates(List<Data.Candidate> candidates)
        {
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            var newCandidatesInserted = 0;
            // Maps identifier to local id for every stored candidate that has an identifier. If
            // two local rows share an identifier, ToDictionary throws here, before any transaction
            // starts.
            Dictionary<string, int> localCandidates = CandidateDataLoadDbServices.LoadCandidateList(false).Where(x => !string.IsNullOrEmpty(x.Identifier)).Select(x => new KeyValuePair<string, int>(x.Identifier, x.Id)).ToDictionary(x => x.Key, x => x.Value);
            List<Data.Candidate> storedSessions = new List<Data.Candidate>();

            // Runs before the loop because both the update and the insert read
            // candidate.ExaminationClasses[0]. A candidate whose class list is empty throws at
            // that point and is logged and skipped.
            candidates.ForEach(x => Interface.InterfaceDataServices.MapCandidateClassesFromString(x));

            var dbTransaction = dbConnection.BeginTransaction();
            dbCommand.Transaction = dbTransaction;
            // The next free schueler id is fetched once, and new candidates take consecutive ids
            // from it. For example, if it returns 40, three new candidates get 40, 41 and 42, with
            // no further lookups.
            int candidateId = DatabaseServices.GetInsertId("schueler");

            foreach (Data.Candidate candidate in candidates)
            {
                try
                {
                    //kandidaten anlegen
                    if (string.IsNullOrEmpty(candidate.Identifier))
                    {
                        // The candidate's own id becomes the identifier only when it is positive
                        // and the setting useinterfaceidsasident has any non-empty value. For
                        // example, Id 17 gives "17". Otherwise the identifier is a hash.
                        if(candidate.Id > 0 && !string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("useinterfaceidsasident")))
                        {
                            //by design the synchronization uses the candidate id as the candidate identification definitely
                            candidate.Identifier = candidate.Id.ToString(); 
                        }
                        else
                        {
                            // Hashes first name, last name and birthday text, so the same inputs
                            // give the same identifier and a re-import finds the existing row
                            // through localCandidates. A null Birthday turns into empty text, so
                            // only the names count.
                            candidate.Identifier = Util.TransferServices.GetMD5Hash(candidate.PreName + candidate.SurName + (candidate.Birthday).ToString());
                        }
                    }

                    // The one command object is reused for every candidate and for the class-link
                    // statements, so parameters from the previous statement must be cleared first.
                    dbCommand.Parameters.Clear();

                    // For a known identifier, the incoming Id is replaced by the local id. The
                    // class links and the later data merge then refer to the local row.
                    if (localCandidates.ContainsKey(candidate.Identifier))
                    {
                        //kandidat existiert schon, update
                        candidate.Id = localCandidates[candidate.Identifier];
                        // The birthday goes into the SQL text either as a quoted yyyy-MM-dd
                        // literal or as null. The identifier column is not changed on update, and
                        // only the names are passed as parameters.
                        dbCommand.CommandText = "update schueler set vorname = @vorname, nachname = @nachname, geburtsdatum = " + (candidate.Birthday == null ? "null" : ("'" + candidate.Birthday.Value.ToString("yyyy-MM-dd") + "'")) + ", fahrlehrer_id = " + candidate.ExaminerId.ToString() + ", klasse_id = " + candidate.ExaminationClasses[0].Id.ToString() + " where id = " + candidate.Id.ToString();
                    }
                    else
                    {
                        //neuer kandidat
                        candidate.Id = candidateId++;
                        // Unlike the update, the insert also stores the identifier, which is the
                        // key later imports match on.
                        dbCommand.CommandText = "insert into schueler(id, identifier, vorname, nachname, geburtsdatum, fahrlehrer_id, klasse_id) values(" + candidate.Id.ToString() + ",@identifier,@vorname,@nachname," + (candidate.Birthday == null ? "null" : ("'" + candidate.Birthday.Value.ToString("yyyy-MM-dd") + "'")) + "," + candidate.ExaminerId.ToString() + "," + candidate.ExaminationClasses[0].Id.ToString() + ")";
                        AddParameter(dbCommand, "@identifier", candidate.Identifier);

                        newCandidatesInserted++;
                    }
                    // Both statements use @vorname and @nachname, so these parameters are added
                    // after the branch.
                    AddParameter(dbCommand, "@vorname", candidate.PreName);
                    AddParameter(dbCommand, "@nachname", candidate.SurName);

                    // This runs before storedSessions.Add. If the statement fails, the candidate is
                    // not merged after the commit, so no data lands under an id without a row.
                    dbCommand.ExecuteNonQuery();

                    //Session-speicherung verzögern, wenn neue Daten zu laden sind
                    if(!string.IsNullOrEmpty(candidate.SerializedData))
                    {
                        // InsertCandidateTableDataJson opens its own transaction, so the data
                        // merge for these candidates waits until this transaction is committed.
                        storedSessions.Add(candidate);
                    }

                    dbCommand.Parameters.Clear();

                    // The candidate's class links are replaced wholesale: all old rows are
                    // deleted, then one row is inserted per entry in ExaminationClasses.
                    dbCommand.CommandText = "delete from schueler_klassen where schueler_id = " + candidate.Id.ToString();
                    dbCommand.ExecuteNonQuery();

                    foreach (Data.ExaminationClass examClass in candidate.ExaminationClasses)
                    {
                        dbCommand.CommandText = "insert into schueler_klassen(schueler_id, klasse_id) values(" + candidate.Id.ToString() + "," + examClass.Id.ToString() + ")";
                        dbCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Statements this candidate already ran stay in the transaction and are
                    // committed with the others. The counter and the id sequence keep whatever
                    // they had already advanced to.
                    LoggingServices.Log("error inserting candidates - " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Critical);
                }
            }

            // After the commit, each candidate kept in storedSessions has its current local JSON
            // merged with the incoming SerializedData. The result goes to
            // InsertCandidateTableDataJson, which replaces the candidate's rows table by table.
            dbTransaction.Commit();

            //Session-speicherung für neue und alte Kandidaten ausführen, wenn neue Daten geladen wurden
            foreach (var candidate in storedSessions)
            {
                //SCHUELER_DATEN
                InterfaceDbServices.InsertCandidateTableDataJson(candidate.Id, Interface.InterfaceDataServices.MergeCandidateData(InterfaceDbServices.GetCandidateDataAsJson(candidate.Id), candidate.SerializedData));
                // Creates a session under the local id and class id only when the import carried a
                // start time.
                if (candidate.SessionStartTime != null)
                    CandidateDataSaveDbServices.CreateSession(candidate.Id, candidate.ExaminationClassId, 0, candidate.SessionStartTime, candidate.SessionType, candidate.SessionDuration);
            }

            // A run with nothing but updates returns 0.
            return newCandidatesInserted;
        }

        /// <summary>
        /// Gibt eine Liste von Kandidaten zurück, die für einen Export vorbereitet wird.
        /// </summary>
        /// <returns></returns>
        public static List<Data.Candidate> GetExportCandidateList()
        {
            // Each candidate in the loaded list is filled with its progress data, rating history,
            // cached overview document and full table JSON for export.
            var candidates = CandidateDataLoadDbServices.LoadCandidateList(true);

            foreach (var cand in candidates)
            {
                cand.Data = PersistanceDbServices.LoadData(cand.Id, cand.ExaminationClassId, true, false, 0);
                cand.EducationLevelRatingHistory = PersistanceDbServices.LoadEducationLevelRatingHistory(cand.Id, cand.ExaminationClassId);
                cand.OverviewDocument = DocumentDbServices.GetCachedOverviewDocument(cand.Id);
                cand.SerializedData = InterfaceDbServices.GetCandidateDataAsJson(cand.Id);
                // LastUpdate is the end time of the last session in the list, or its start time if
                // it has no end. With no sessions it is DateTime.MinValue, so such candidates sort
                // as the oldest.
                cand.LastUpdate = cand.Sessions.Count > 0 ? (cand.Sessions.Last().EndTime ?? cand.Sessions.Last().StartTime) : DateTime.MinValue;
            }

            return candidates;
        }

        /// <summary>
        /// Builds one ExportCandidate from its identifier. It carries the same fields as
        /// GetExportCandidateList, plus education areas and assessments flattened into export
        /// types.
        /// </summary>
        public static Interface.ExportCandidate GetExportCandidate(string ident)
        {
            Interface.ExportCandidate ecand = new Interface.ExportCandidate(CandidateDataLoadDbServices.LoadCandidate(InterfaceDbServices.GetCandidateIdFromIdent(ident)));
            ecand.Data = PersistanceDbServices.LoadData(ecand.Id, ecand.ExaminationClassId, true, false, 0);
            ecand.EducationLevelRatingHistory = PersistanceDbServices.LoadEducationLevelRatingHistory(ecand.Id, ecand.ExaminationClassId);
            ecand.OverviewDocument = DocumentDbServices.GetCachedOverviewDocument(ecand.Id);
            ecand.SerializedData = InterfaceDbServices.GetCandidateDataAsJson(ecand.Id);
            ecand.LastUpdate = ecand.Sessions.Count > 0 ? (ecand.Sessions.Last().EndTime ?? ecand.Sessions.Last().StartTime) : DateTime.MinValue;

            // Copies each education area and its fields into export objects, keeping only the
            // name, the finished flag and the progress value.
            var erLevel = Interface.InterfaceDataServices.LoadEducationLevel(ecand.Id, ecand.ExaminationClassId);

            ecand.EducationAreas = new List<Interface.ExportEducationArea>();

            foreach (var ea in erLevel.Lernbereiche)
            {
                Interface.ExportEducationArea eea = new Interface.ExportEducationArea()
                {
                    Name = ea.Name,
                    EducationFields = new List<Interface.ExportEducationField>()
                };

                foreach (var ef in ea.Lernfelder)
                {
                    eea.EducationFields.Add(new Interface.ExportEducationField()
                    {
                        Finished = ef.Abgeschlossen,
                        Name = ef.Name,
                        Progress = ef.Verlauf
                    });
                }

                ecand.EducationAreas.Add(eea);
            }

            // Only these four rating-history categories are exported, each under its display
            // label.
            var educationAssessmentClasses = new Dictionary<string, string> {
                    { "pruefungsvorbereitung", "Prüfungsvorbereitung" }, { "ausbildungsfahrt", "Besondere Ausbildungsfahrten" }, { "fahraufgabe", "Fahraufgaben" }, { "basisausbildungaufgabe", "Basisausbildung" }
                };

            // Turns rating ids into export text. Both -1 and 0 give empty text; for example,
            // ExaminerRatingId 2 gives "Aufgaben wiederholen".
            Dictionary<int, string> ratings = new Dictionary<int, string>() { { -1, "" }, { 0, "" }, { 1, "Aufgaben werden beherrscht" }, { 2, "Aufgaben wiederholen" } };

            ecand.EducationAssessments = new List<Interface.ExportEducationAssessment>();

            foreach (KeyValuePair<string, string> eac in educationAssessmentClasses)
            {
                // This lookup sits outside the try, so a history without one of the four
                // categories throws out of the whole method.
                var erHistory = ecand.EducationLevelRatingHistory[eac.Key];
                foreach (Data.CandidateEducationLevelRating hist in erHistory)
                {
                    // An entry with a rating id missing from ratings, or with no EndRating, throws
                    // inside this try and is dropped without a trace instead of being exported
                    // with a blank rating.
                    try
                    {
                        ecand.EducationAssessments.Add(new Interface.ExportEducationAssessment()
                        {
                            Name = eac.Value,
                            RatingCandidate = ratings[hist.EndRating.CandidateRatingId],
                            RatingExaminer = ratings[hist.EndRating.ExaminerRatingId],
                            Time = hist.EndRating.Time
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return ecand;
        }

        /// <summary>
        /// Speichert einen angegebenen Fahrlehrer in die Datenbank unter Berücksichtigung seiner ID und gibt anschließend true zurück, wenn alles geklappt hat.
        /// </summary>
        /// <param name="examiner"></param>
        /// <returns></returns>
        public static bool StoreExaminer(Data.Examiner examiner)
        {
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();

            int examinerId = examiner.Id;
            if (examiner.Id > 0 && CandidateDataLoadDbServices.LoadExaminerList().Count(x => x.Id == examinerId) > 0)
            {
                dbCommand.CommandText = "update fahrlehrer set vorname = @vorname, nachname = @nachname, fahrlehrernummer = @nummer where id = " + examiner.Id.ToString();
            }
            else
            {
                examinerId = examiner.Id > 0 ? examinerId : DatabaseServices.GetInsertId("fahrlehrer");
                dbCommand.CommandText = "insert into fahrlehrer(id, vorname, nachname, fahrlehrernummer) values(" + examinerId.ToString() + ",@vorname,@nachname,@nummer)";
            }
            AddParameter(dbCommand, "@vorname", examiner.PreName);
            AddParameter(dbCommand, "@nachname", examiner.SurName);
            AddParameter(dbCommand, "@nummer", examiner.Number);
            dbCommand.ExecuteNonQuery();

            // Stores the id that was actually written, including a newly allocated one, as the
            // current examiner. The examiner object's Id itself is not updated.
            PersistanceDbServices.StoreSetting("currentexaminer", examinerId.ToString());

            return true;
        }

        /// <summary>
        /// Setzt den Sync- bzw. Übertragungsstatus eines Kandidaten auf den angegebenen Wert.
        /// </summary>
        /// <param name="candidateId"></param>
        /// <param name="state"></param>
        public static void SetCandidateTransferState(int candidateId, int state)
        {
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandText = "update schueler set transferstatus = " + state.ToString() + " where id = " + candidateId.ToString();
            dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Gibt den gespeicherten Transferstatus eines Kandidaten zurück.
        /// 0 wenn kein Status gesetzt ist, -2 wenn der Kandidat nicht gefunden wurde.
        /// </summary>
        /// <returns></returns>
        public static int GetCandidateTransferState(int candidateId)
        {
            var state = -2;
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandText = "select transferstatus from schueler where id = " + candidateId.ToString();

            // Only the first row is read. The -2 default stays when the id has no row.
            var dbReader = dbCommand.ExecuteReader();

            if (dbReader.Read())
            {
                state = dbReader["transferstatus"] == DBNull.Value ? 0 : Convert.ToInt32(dbReader["transferstatus"]);
            }
            dbReader.Close();

            return state;
        }

        /// <summary>
        /// Setzt den gesetzten Transferstatus wieder auf das ursprüngliche Level (-1).
        /// </summary>
        public static void ResetCandidateTransferState()
        {
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            // Only status 2 goes back to -1, so those candidates are picked up again by
            // GetCandidateIdsToTransfer, which selects -1.
            dbCommand.CommandText = "update schueler set transferstatus = -1 where transferstatus = 2";
            dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Gibt die Ids der Kandidaten zurück, die vom Fahrlehrer an die Schule zu übertragen sind.
        /// </summary>
        /// <returns></returns>
        public static List<int> GetCandidateIdsToTransfer()
        {
            List<int> ids = new List<int>();

            // Any database error ends the read, and the method returns the ids collected so far,
            // which may be an empty list.
            try
            {
                var dbConnection = DatabaseServices.GetDbConnection();
                var dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "select id from schueler where transferstatus = -1";
                var dbReader = dbCommand.ExecuteReader();

                while (dbReader.Read())
                {
                    ids.Add(Convert.ToInt32(dbReader["id"]));
                }

                dbReader.Close();
            }
            catch (Exception)
            {
            }
            return ids;
        }

        /// <summary>
        /// Gibt die Identifier der lokalen Kandidaten (ohne Kandidaten, die aktuell bearbeitet werden und durch Sync upgedatet werden müssen)
        /// </summary>
        /// <returns></returns>
        public static List<string> GetLocalSyncedCandidateIdents()
        {
            List<string> idents = new List<string>();

            try
            {
                var dbConnection = DatabaseServices.GetDbConnection();
                var dbCommand = dbConnection.CreateCommand();
                // In SQL a NULL transferstatus makes each comparison unknown, so candidates with
                // no status are left out as well as those with -1, 2 or 3.
                dbCommand.CommandText = "select identifier from schueler where transferstatus != -1 AND transferstatus != 2 AND transferstatus != 3";
                var dbReader = dbCommand.ExecuteReader();

                while (dbReader.Read())
                {
                    // A NULL identifier is added as an empty string, because Convert.ToString
                    // turns DBNull into empty text.
                    idents.Add(Convert.ToString(dbReader["identifier"]));
                }

                dbReader.Close();
            }
            catch (Exception)
            {
            }
            return idents;
        }

        /// <summary>
        /// Gibt die Kandidatenids aufgrund des Identifiers zurück.
        /// </summary>
        /// <returns></returns>
        public static int GetCandidateIdFromIdent(string ident)
        {
            int id = -1;

            try
            {
                var dbConnection = DatabaseServices.GetDbConnection();
                var dbCommand = dbConnection.CreateCommand();
                dbCommand.CommandText = "select id from schueler where identifier = @identifier";
                AddParameter(dbCommand, "@identifier", ident);
                var dbReader = dbCommand.ExecuteReader();

                // When several rows share the identifier, the last one read wins. No match or an
                // error leaves -1.
                while (dbReader.Read())
                {
                    id = Convert.ToInt32(dbReader["id"]);
                }

                dbReader.Close();
            }
            catch (Exception)
            {
            }
            return id;
        }

        /// <summary>
        /// Gibt alle Daten eines angegebenen Kandidaten als JSON-String zurück, um sie z.B. an einen anderen Fahrlehrer zu übertragen.
        /// </summary>
        /// <param name="candidateId"></param>
        /// <returns></returns>
        public static string GetCandidateDataAsJson(int candidateId)
        {
            var dataByTable = new Dictionary<string, Object>();
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            // In LIKE, the underscore matches any single character, so this lists tables named
            // "schueler" plus at least one more character. The main schueler table is not
            // included; schueler_klassen and schueler_eigeneelemente are.
            dbCommand.CommandText = "select name from sqlite_master where type = 'table' and (name like 'schueler_%')";

            var dbReader = dbCommand.ExecuteReader();
            var tableNames = new List<string>();
            while (dbReader.Read())
            {
                tableNames.Add(Convert.ToString(dbReader["name"]));
            }
            dbReader.Close();

            // Remarks are exported only when the setting is exactly "true".
            if(ConfigurationServices.GetConfigSetting("syncremarks") == "true")
            {
                tableNames.Add("bemerkungen");
            }

            foreach (var tableName in tableNames)
            {
                var candidateTableData = new List<Dictionary<string, string>>();

                var tableCommand = DatabaseServices.GetDbConnection().CreateCommand();
                // Each listed table needs a schueler_id column; otherwise this query throws out of
                // the method.
                tableCommand.CommandText = "select * from " + tableName + " where schueler_id = " + candidateId.ToString();

                dbReader = tableCommand.ExecuteReader();
                while (dbReader.Read())
                {
                    var dataRow = new Dictionary<string, string>();
                    for (int i = 0; i < dbReader.FieldCount; i++)
                    {
                        // A column whose declared type name contains "timestamp" or "date" is
                        // formatted as yyyy-MM-dd HH:mm:ss, so a plain date gets a midnight time.
                        // Other values go through Convert.ToString, and NULL stays null.
                        dataRow[dbReader.GetName(i).ToLower()] = dbReader[i] == DBNull.Value ? null : (dbReader.GetDataTypeName(i).IndexOf("timestamp") >= 0 || dbReader.GetDataTypeName(i).IndexOf("date") >= 0 ? Convert.ToDateTime(dbReader[i]).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(dbReader[i]));
                    }
                    candidateTableData.Add(dataRow);
                }
                dataByTable[tableName] = candidateTableData;

                dbReader.Close();
            }
            //eigene Elemente des Kandidaten komplett übertragen
            var elementCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // Collects the ids of the candidate's own elements into a set, so each referenced
            // element is fetched once.
            elementCommand.CommandText = "select element_id from schueler_eigeneelemente where schueler_id = " + candidateId.ToString();
            var elementReader = elementCommand.ExecuteReader();
            var elementIdList = new HashSet<string>();
            while (elementReader.Read())
            {
                elementIdList.Add(Convert.ToString(elementReader["element_id"]));
            }
            elementReader.Close();
            // The ids are written into the IN list as quoted literals, with any single quote
            // doubled.
            elementCommand.CommandText = "select * from eigeneelemente WHERE id in ('"+string.Join("','",elementIdList.Select(x => x.Replace("'", "''")))+"')";
            var dbData = elementCommand.ExecuteReader();
            var candidateTable = new List<Dictionary<string, string>>();

            while (dbData.Read())
            {
                var dataRow = new Dictionary<string, string>();
                
                for (int i = 0; i < dbData.FieldCount; i++)
                {
                    // Uses the same conversion as the per-table rows, so both parts of the JSON
                    // format values the same way.
                    dataRow[dbData.GetName(i).ToLower()] = dbData[i] == DBNull.Value ? null : (dbData.GetDataTypeName(i).IndexOf("timestamp") >= 0 || dbData.GetDataTypeName(i).IndexOf("date") >= 0 ? Convert.ToDateTime(dbData[i]).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(dbData[i]));
                }
                candidateTable.Add(dataRow);
            }
            dbData.Close();
            // Stored under a key of its own; InsertCandidateTableDataJson reads this key
            // separately and inserts only elements that are missing.
            dataByTable["eigeneelemente"] = candidateTable;

            return JsonConvert.SerializeObject(dataByTable);
        }

        /// <summary>
        /// Fügt alle Daten eines Kandidaten, die via JSON-String übertragen werden, dem angegebenen Kandidaten hinzu (wenn er noch nicht existiert).
        /// Wenn der Kandidat bereits existiert, müssen die Daten auch inserted werden, verglichen auf Fremdschlüsselbasis.
        /// 
        /// </summary>
        /// <param name="candidateId"></param>
        /// <returns></returns>
        public static bool InsertCandidateJson(int candidateId)
        {
            string json = Util.CloudServices.DownloadData(candidateId);

            if (string.IsNullOrEmpty(json))
            {
                return false;
            }
            else
            {
                var tableData = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

                return InsertCandidateTableDataJson(candidateId, tableData["data"]);
            }
        }

        /// <summary>
        /// Fügt alle Tabellendaten aus dem String in separater typischer Notierung dem angegebenen Kandidaten hinzu
        /// </summary>
        /// <param name="candidateId"></param>
        /// <param name="candidateTableDataJson"></param>
        /// <returns></returns>
        public static bool InsertCandidateTableDataJson(int candidateId, string candidateTableDataJson)
        {
            var candidateData = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(candidateTableDataJson);
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            var dbTransaction = dbConnection.BeginTransaction();
            
            dbCommand.Transaction = dbTransaction;

            // Every table's offset is worked out before any insert, so it reflects the database
            // state before this call. Tables without an id column keep offset 0.
            var tableIdOffsets = new Dictionary<string, int>();
            foreach (var key in candidateData.Keys)
            {
                tableIdOffsets[key] = 0;
                if (candidateData[key].Count > 0 && candidateData[key][0].ContainsKey("id"))
                {
                    // The offset is the next free id minus one. If GetInsertId returns 51, the
                    // offset is 50 and an incoming id 3 is stored as 53.
                    tableIdOffsets[key] = DatabaseServices.GetInsertId(key) - 1;
                }
            }

            foreach (var key in candidateData.Keys)
            {
                // schueler rows are never written here, and eigeneelemente is handled below. A key
                // that fails IsSafeIdentifier is skipped completely, because keys are pasted into
                // the SQL text as table names.
                if (key != "schueler" && key != "eigeneelemente" && IsSafeIdentifier(key))
                {
                    LoggingServices.Log("inserting data for table " + key);

                    var table = candidateData[key];
                    // A savepoint per table: a failing table is rolled back to here alone.
                    dbCommand.CommandText = "savepoint tabelle";
                    // Each table opens a new savepoint with the same name without releasing the
                    // previous one. "rollback to tabelle" goes to the most recent savepoint of
                    // that name, so it undoes only the current table.
                    dbCommand.ExecuteNonQuery();
                    dbCommand.CommandText = "delete from " + key + " where schueler_id = " + candidateId.ToString();
                    // Deleting first makes the incoming rows replace the candidate's old rows in
                    // this table instead of adding to them.
                    dbCommand.ExecuteNonQuery();

                    try
                    {
                        // Drops repeated rows by joining their values with "|". For example,
                        // values 3, 12 and 1 give the key "3|12|1", so a second identical row is
                        // skipped.
                        Dictionary<string, bool> rows = new Dictionary<string, bool>();
                        foreach (var rowData in table)
                        {
                            // A row with any column name that fails the identifier pattern is
                            // skipped without notice, because column names are pasted into the
                            // statement.
                            if (!rowData.Keys.All(IsSafeIdentifier))
                            {
                                continue;
                            }
                            if (rows.ContainsKey(string.Join("|", rowData.Values.ToArray())))
                            {
                                continue;
                            }
                            else
                            {
                                rows[string.Join("|", rowData.Values.ToArray())] = true;
                            }
                            List<string> rowValues = new List<string>();
                            foreach (var field in rowData.Keys)
                            {
                                if (field == "id")
                                {
                                    // Row ids are shifted by this table's offset, which is how
                                    // foreign keys stay consistent with the shifted rating rows.
                                    rowValues.Add((Convert.ToInt32(rowData[field]) + tableIdOffsets[key]).ToString());
                                }
                                else if (field == "lernstand_id" && key != "schueler_eigeneelemente") //Workaround für die wilde Nummerierung des Servers bei den Lernstandsbewertungen (Ist aber auf dem Interface schlecht hart fest zu programmieren)
                                {
                                    // The rating row is looked up in the matching *_lernstand
                                    // table. For example, key "schueler_a_b" becomes
                                    // "schueler_a_lernstand". If that table is absent from the
                                    // JSON, the offset lookup throws and this table is rolled
                                    // back.
                                    var educationLevelTable = key.Substring(0, key.LastIndexOf("_")) + "_lernstand";
                                    rowValues.Add((Convert.ToInt32(rowData[field]) + tableIdOffsets[educationLevelTable]).ToString());
                                }
                                else if (field == "lernstand_id" && key == "schueler_eigeneelemente")
                                {
                                    if (string.IsNullOrEmpty(rowData[field]))
                                    {
                                        rowValues.Add("null");
                                    }
                                    else if(candidateData.ContainsKey("eigeneelemente"))
                                    {
                                        // First throws when no element in eigeneelemente has the
                                        // referenced element_id, which rolls back the whole table.
                                        var element = candidateData["eigeneelemente"].First(x => x["id"].Equals(rowData["element_id"]));
                                        // The rating table comes from the element's type. For
                                        // example, art "fahraufgabe_fehler" gives
                                        // "schueler_fahraufgabebeurteilung_lernstand".
                                        string educationLevelTable = "schueler_" + element["art"].Replace("_fehler","") + "beurteilung_lernstand";
                                        rowValues.Add((Convert.ToInt32(rowData[field]) + tableIdOffsets[educationLevelTable]).ToString());
                                    }
                                    else
                                    {
                                        rowValues.Add("null");
                                    }
                                }
                                else if (field == "fahrlehrer_id")
                                {
                                    // Examiner ids are kept unshifted and only go through integer
                                    // conversion, so an empty or non-numeric value throws and
                                    // rolls back the table.
                                    rowValues.Add(Convert.ToInt32(rowData[field]).ToString());
                                }
                                else if (field == "fahrstunde_id")
                                {
                                    // Lesson references are shifted by the schueler_fahrstunden
                                    // offset. A row with this column fails when that table is not
                                    // in the data.
                                    rowValues.Add((Convert.ToInt32(rowData[field]) + tableIdOffsets["schueler_fahrstunden"]).ToString());
                                }
                                else if (field == "schueler_id")
                                {
                                    // Whatever candidate id arrives is replaced by the target
                                    // candidate, so data from another device is stored under the
                                    // local id.
                                    rowValues.Add(candidateId.ToString());
                                }
                                else
                                {
                                    // Other values become quoted literals with single quotes
                                    // doubled. An empty string is stored as NULL.
                                    rowValues.Add(string.IsNullOrEmpty(rowData[field]) ? "null" : ("'" + rowData[field].Replace("'", "''") + "'"));
                                }
                            }
                            // The column list and the value list both come from iterating
                            // rowData.Keys, so the positions line up.
                            dbCommand.CommandText = "insert into " + key + "(" + string.Join(",", rowData.Keys) + ") values(" + string.Join(",", rowValues) + ")";
                            dbCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rolls back this table's delete and inserts, so it keeps its old rows,
                        // then goes on with the next table.
                        dbCommand.CommandText = "rollback to tabelle";
                        dbCommand.ExecuteNonQuery();
                        LoggingServices.Log(ex.Message + "\n" + ex.StackTrace);
                        continue;
                    }
                }
            }

            //eigene Elemente neu einfügen
            if (candidateData.ContainsKey("eigeneelemente"))
            {
                LoggingServices.Log("inserting data for table eigeneelemente");
                // Own elements get a savepoint of their own, so a failure here does not undo the
                // tables written above.
                dbCommand.CommandText = "savepoint tabelle";
                dbCommand.ExecuteNonQuery();

                try
                {
                    foreach (var element in candidateData["eigeneelemente"])
                    {
                        // Elements that lack any of the five fields are skipped.
                        if (element.ContainsKey("id") && element.ContainsKey("art") && element.ContainsKey("inhalt") && element.ContainsKey("geloescht") && element.ContainsKey("aktiviert") )
                        {
                            // INSERT ... SELECT ... WHERE NOT EXISTS adds only ids not yet present
                            // and leaves existing elements unchanged. A null id, geloescht or
                            // aktiviert becomes an empty quoted value, while a null art or inhalt
                            // throws.
                            dbCommand.CommandText = $"INSERT INTO eigeneelemente (id, art, inhalt, geloescht, aktiviert) ";
                            dbCommand.CommandText += $"SELECT \'{element["id"]?.Replace("'", "''")}\', \'{element["art"].Replace("'", "''")}\', \'";
                            dbCommand.CommandText += $"{element["inhalt"].Replace("'", "''")}\', \'{element["geloescht"]?.Replace("'", "''")}\', \'{element["aktiviert"]?.Replace("'", "''")}\' ";
                            dbCommand.CommandText += $"FROM (SELECT 1) WHERE NOT EXISTS (SELECT 1 FROM eigeneelemente WHERE id = \'{element["id"]?.Replace("'", "''")}\');";
                            dbCommand.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Undoes every element inserted by this call; the table rows written earlier
                    // are still committed.
                    dbCommand.CommandText = "rollback to tabelle";
                    dbCommand.ExecuteNonQuery();
                    LoggingServices.Log(ex.Message + "\n" + ex.StackTrace);
                }
            }
            
            dbTransaction.Commit();

            // Runs after the commit and returns true even when some tables were rolled back; those
            // failures appear only in the log.
            SetCandidateTransferState(candidateId, 0); //Nach Downloadvorgang Transfer Status auf Übertragen (0) setzen

            return true;
        }

        /// <summary>
        /// Speichert die angegebene Datenversion für den genannten Kandidaten ab.
        /// </summary>
        /// <param name="candidateId"></param>
        /// <param name="version"></param>
        public static void SetCandidateDataVersion(int candidateId, string version)
        {
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            // A null version is written as an empty text, not as NULL, because the null result of
            // ?. adds nothing between the quotes.
            dbCommand.CommandText = "update schueler set datenversion = '" + version?.Replace("'", "''") + "' where id = " + candidateId.ToString();
            dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Gibt die Datenversion zurück, die zuletzt für einen angegebenen Kandidaten abgespeichert wurde. Sind dort keine Daten abgelegt, wird null zurückgegeben.
        /// </summary>
        /// <param name="candidateId"></param>
        /// <returns></returns>
        public static string GetCandidateDataVersion(int candidateId)
        {
            string version = null;

            try
            {
                var dbConnection = DatabaseServices.GetDbConnection();
                var dbCommand = dbConnection.CreateCommand();

                dbCommand.CommandText = "select datenversion from schueler where id = " + candidateId.ToString();
                var dbReader = dbCommand.ExecuteReader();

                if (dbReader.Read())
                {
                    version = Convert.ToString(dbReader["datenversion"]);
                }

                dbReader.Close();
            }
            catch (Exception)
            {
            }
            return version;
        }
        
        /// <summary>
        /// Exports every custom element. NULL values become a JSON null, and the other values are
        /// written as stored.
        /// </summary>
        public static string GetExaminerCustomElementsAsJson()
        {
            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            DbDataReader dbReader = null;
            var allCustomExaminerElements = new List<IDictionary<string, string>>();
            dbCommand.CommandText = "select * from eigeneelemente";
            dbReader = dbCommand.ExecuteReader();
            while (dbReader.Read())
            {
                var elementMap = new Dictionary<string, string>();
                for (int i = 0; i < dbReader.FieldCount; i++)
                {
                    var columnName = dbReader.GetName(i).ToLower();
                    string columnValue;
                    if (dbReader[i] == DBNull.Value)
                    {
                        columnValue = null;
                    }
                    else
                    {
                        var columnType = dbReader.GetDataTypeName(i);
                        // Matches the exact type names "date" and "timestamp", unlike the
                        // substring test in GetCandidateDataAsJson, so a type such as "datetime"
                        // falls to the default case. A date column also gets no time part here.
                        switch (columnType)
                        {
                            case "date":
                                columnValue = Convert.ToDateTime(dbReader[i]).ToString("yyyy-MM-dd");
                                break;
                            case "timestamp":
                                columnValue = Convert.ToDateTime(dbReader[i]).ToString("yyyy-MM-dd HH:mm:ss");
                                break;
                            default:
                                columnValue = Convert.ToString(dbReader[i]);
                                break;
                        }
                    }

                    elementMap[columnName] = columnValue;
                }
                allCustomExaminerElements.Add(elementMap);
            }
            dbReader.Close();
            return JsonConvert.SerializeObject(allCustomExaminerElements);
        }

        /// <summary>
        /// Adds incoming elements whose id is not yet stored, and leaves existing ones untouched.
        /// Null or empty input returns true with nothing done. A read error or any failed insert
        /// returns false, and the inserts are rolled back together.
        /// </summary>
        public static bool InsertAdditionalExaminerCustomElementsTableDataJson(string additionalCustomElementsJson)
        {
            if(string.IsNullOrEmpty(additionalCustomElementsJson))
            {
                return true;
            }
            var additionalCustomElements = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(additionalCustomElementsJson);
            var toBeAddedElements = new List<Dictionary<string, string>>();
            var existingElementIds = new List<string>();
            try
            {
                var dbRead = DatabaseServices.GetDbConnection().CreateCommand();
                dbRead.CommandText = "select id from eigeneelemente";
                var dbReader = dbRead.ExecuteReader();
                while (dbReader.Read())
                {
                    existingElementIds.Add(Convert.ToString(dbReader["id"]));
                }
                dbReader.Close();

                foreach (var element in additionalCustomElements)
                {
                    // Ids are compared with case-sensitive string equality. An element without an
                    // "id" key throws here, and the method returns false before any write.
                    var existingId = existingElementIds.FirstOrDefault(l => l.Equals(element["id"]));
                    if (existingId == null)
                    {
                        toBeAddedElements.Add(element);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingServices.Log(ex.Message + "\n" + ex.StackTrace);
                return false;
            }

            var dbConnection = DatabaseServices.GetDbConnection();
            var dbCommand = dbConnection.CreateCommand();
            var dbTransaction = dbConnection.BeginTransaction();
            dbCommand.Transaction = dbTransaction;

            // The using block disposes the transaction after Commit or Rollback.
            using (dbTransaction)
            {
                //for each element to add
                try
                {
                    foreach (var element in toBeAddedElements)
                    {
                        dbCommand.CommandText = "INSERT INTO eigeneelemente(id, art, inhalt, geloescht, aktiviert) VALUES ('";
                        // A missing key or a null value among the five fields throws, which rolls
                        // back every element inserted so far in this call.
                        dbCommand.CommandText += element["id"].Replace("'", "''") + "', '" + element["art"].Replace("'", "''") + "', '" + element["inhalt"].Replace("'", "''") + "', '";
                        dbCommand.CommandText += element["geloescht"].Replace("'", "''") + "', '" + element["aktiviert"].Replace("'", "''") + "')";
                        dbCommand.ExecuteNonQuery();
                    }
                    dbTransaction.Commit();
                }
                catch (Exception ex)
                {
                    LoggingServices.Log(ex.Message + "\n" + ex.StackTrace);
                    dbTransaction.Rollback();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A C# null is turned into DBNull.Value, so the column receives SQL NULL.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// True only for a non-empty name that starts with a letter or underscore and continues
        /// with letters, digits or underscores. For example, "schueler_klassen" passes, while
        /// "1abc" and "klasse-id" fail. It checks table and column names before they are pasted
        /// into SQL text.
        /// </summary>
        private static bool IsSafeIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }
    }
}
