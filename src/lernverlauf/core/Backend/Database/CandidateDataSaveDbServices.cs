/*
 * Writes candidate, examiner, session and assessment data taken from decoded web requests into the
 * SQLite database. Each public static method creates a command on the connection returned by
 * DatabaseServices.GetDbConnection and runs one or more statements. Request fields are read from
 * data.RequestParameter by fixed keys. A dataKey value picks a per-area table such as
 * schueler_<dataKey>beurteilung_fehler, which ExistingTable checks against the database's table
 * list, and NumericLiteral normalises numbers before they are concatenated into SQL. Assessment
 * rows hang off an open session: CreateSession opens a schueler_fahrstunden row,
 * GetCurrentEducationLevelId finds or creates the open lernstand row for it, and the rating
 * writers key their rows by that id.
 */
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Util;
using Mono.Data.Sqlite;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace lernverlauf.core.Backend.Database
{
    /// <summary>
    /// Holds only static methods and no fields. Every call works through the database connection
    /// and through whatever rows earlier calls left behind, so the order in which callers use these
    /// methods matters.
    /// </summary>
    public class CandidateDataSaveDbServices
    {
        /// <summary>
        /// Inserts a new candidate, or updates an existing one when the request carries "Id", then
        /// rebuilds the candidate's schueler_klassen rows from the comma-separated "Classes" value.
        /// The first listed class also becomes schueler.klasse_id. Example: Classes "B,C" with Id
        /// "12" updates row 12 with the id of class B, deletes every schueler_klassen row for 12,
        /// and inserts one row for B and one for C. PreName and SurName are read without a presence
        /// check. The method returns true whenever it does not throw.
        /// </summary>
        public static bool StoreCandidate(DecodedRequestData data)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();

            // Stays the bare SQL keyword null when Birthday is missing or unparsable, so the
            // column is set to NULL. Otherwise it becomes a quoted yyyy-MM-dd literal that is
            // inlined into the statement.
            string birthday = "null";

            int candidateId = 0;

            List<string> classes;

            // Without a Classes key the candidate gets the single class named "B", so classes[0]
            // below exists on this path.
            if (!data.RequestParameter.ContainsKey("Classes"))
            {
                classes = new List<string>();
                classes.Add("B");
            }
            else
            {
                // Split does not trim, so "B, C" yields " C" as the second name, and that text is
                // passed unchanged to GetExaminationClassIdFromName.
                classes = data.RequestParameter["Classes"].Split(',').ToList();
            }

            // DateTime.Parse uses the current culture. Any exception here, from a missing key or
            // from text it cannot parse, is swallowed and leaves birthday as null.
            try
            {
                birthday = "'" + DateTime.Parse(data.RequestParameter["Birthday"]).ToString("yyyy-MM-dd") + "'";
            }
            catch (Exception)
            {

            }

            if (data.RequestParameter.ContainsKey("Id"))
            {
                // Convert.ToInt32 throws on a non-numeric Id, which leaves the method before any
                // statement runs.
                candidateId = Convert.ToInt32(data.RequestParameter["Id"]);

                command.CommandText = "update schueler set vorname = @prename, nachname = @surname, geburtsdatum = " + birthday + ", klasse_id = " + ContentDbServices.GetExaminationClassIdFromName(classes[0]) + " where id = " + candidateId;
            }
            else
            {
                // A new candidate takes its id from DatabaseServices.GetInsertId. The same value
                // is reused below for the schueler_klassen rows, which would otherwise have no id
                // to link to.
                candidateId = DatabaseServices.GetInsertId("schueler");

                command.CommandText = "insert into schueler(id, vorname, nachname, geburtsdatum, klasse_id) values(" + candidateId + ",@prename,@surname," + birthday + "," + ContentDbServices.GetExaminationClassIdFromName(classes[0]) + ")";
            }

            // Both names are bound as parameters for whichever of the two statements was built
            // above; both statements contain the placeholders.
            command.Parameters.Add(new SqliteParameter("@prename", data.RequestParameter["PreName"]));
            command.Parameters.Add(new SqliteParameter("@surname", data.RequestParameter["SurName"]));

            command.ExecuteNonQuery();

            // The parameters are cleared because the same command object is reused for the
            // following class statements, and those use none.
            command.Parameters.Clear();

            // Deleting all class links first makes the save a full replacement. A class dropped
            // from the request loses its link, and a class listed twice gets two rows.
            command.CommandText = "delete from schueler_klassen where schueler_id = " + candidateId;
            command.ExecuteNonQuery();

            foreach (var c in classes)
            {
                command.CommandText = "insert into schueler_klassen(schueler_id, klasse_id) values(" + candidateId + "," + ContentDbServices.GetExaminationClassIdFromName(c) + ")";
                command.ExecuteNonQuery();
            }

            return true;
        }

        /// <summary>
        /// Deletes only the fahrlehrer row with this id. The method always returns true, and a
        /// database error throws to the caller.
        /// </summary>
        public static bool DeleteExaminer(int id)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();

            command.CommandText = "delete from fahrlehrer where id = " + id;

            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Updates the examiner named by "Id", or inserts a new one with an id from GetInsertId.
        /// PreName, SurName and Number are bound as parameters in both cases and are read without a
        /// presence check.
        /// </summary>
        public static bool StoreExaminer(DecodedRequestData data)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();

            if (data.RequestParameter.ContainsKey("Id"))
            {
                command.CommandText = "update fahrlehrer set vorname = @prename, nachname = @surname, fahrlehrernummer = @number where id = " + Convert.ToInt32(data.RequestParameter["Id"]);
            }
            else
            {
                command.CommandText = "insert into fahrlehrer(id, vorname, nachname, fahrlehrernummer) values(" + DatabaseServices.GetInsertId("fahrlehrer") + ",@prename,@surname,@number)";
            }

            command.Parameters.Add(new SqliteParameter("@prename", data.RequestParameter["PreName"]));
            command.Parameters.Add(new SqliteParameter("@surname", data.RequestParameter["SurName"]));
            command.Parameters.Add(new SqliteParameter("@number", data.RequestParameter["Number"]));

            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Removes one candidate in three steps. First it deletes rows in every table whose name
        /// starts with schueler_, plus bemerkungen. Next it deletes einstellungen entries matching
        /// the confirmnotfinished pattern. Finally it deletes the schueler row itself. The method
        /// returns true whenever it does not throw.
        /// </summary>
        public static bool DeleteCandidate(int id)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();

            // The table list is read from the database at call time, so a new schueler_ table is
            // included without changing this method. Every table that matches must have a
            // schueler_id column, or the delete throws.
            foreach (var table in DatabaseServices.GetTables().Where(x => x.StartsWith("schueler_") || x == "bemerkungen"))
            {
                command.CommandText = "delete from " + table + " where schueler_id = " + id;
                command.ExecuteNonQuery();
            }

            // The LIKE pattern is 'confirmnotfinished%' followed by the id. With id 7 it matches
            // any key that starts with confirmnotfinished and ends in 7.
            command.CommandText = "delete from einstellungen where schluessel like 'confirmnotfinished%" + id + "'";
            command.ExecuteNonQuery();

            command.CommandText = "delete from schueler where id = " + id;
            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Follows the same three-step order as DeleteCandidate, but every statement runs without a
        /// candidate filter. This empties the dependent tables, removes all confirmnotfinished
        /// settings and deletes every row of schueler.
        /// </summary>
        public static bool DeleteAllCandidates()
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();

            foreach (var table in DatabaseServices.GetTables().Where(x => x.StartsWith("schueler_") || x == "bemerkungen"))
            {
                command.CommandText = "delete from " + table;
                command.ExecuteNonQuery();
            }

            command.CommandText = "delete from einstellungen where schluessel like 'confirmnotfinished%'";
            command.ExecuteNonQuery();

            command.CommandText = "delete from schueler";
            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Deletes several candidates inside one transaction, running the DeleteCandidate sequence
        /// for each id in list order. The changes become visible to other connections only at
        /// Commit. An empty list commits an empty transaction and returns true.
        /// </summary>
        public static bool DeleteCandidates(List<int> idList)
        {
            var connection = DatabaseServices.GetDbConnection();
            var command = connection.CreateCommand();
            // The command has to be assigned to the transaction before its first ExecuteNonQuery,
            // so that all the deletes belong to it.
            var transaction = connection.BeginTransaction();
            command.Transaction = transaction;

            // Fetched once, outside the loop, so the table list is not read again for each id.
            List<string> tables = DatabaseServices.GetTables();

            foreach (var id in idList)
            {
                foreach (var table in tables.Where(x => x.StartsWith("schueler_") || x == "bemerkungen"))
                {
                    command.CommandText = "delete from " + table + " where schueler_id = " + id;
                    command.ExecuteNonQuery();
                }

                command.CommandText = "delete from einstellungen where schluessel like 'confirmnotfinished%" + id + "'";
                command.ExecuteNonQuery();

                command.CommandText = "delete from schueler where id = " + id;
                command.ExecuteNonQuery();
            }

            transaction.Commit();

            return true;
        }

        /*
         * Erzeugt eine neue Fahrstunde für einen Prüfling
         * Wird auch als Update mit neuer klasse_id (Prüfbereich geändert) verwendet
         */
        public static void CreateSession(int candidateId, int classId, int sessionType, DateTime? startTime = null, int sessionDriveType = 0, int sessionDuration = 0)
        {

            // -1 means no open session was found for this class. The second lookup below replaces
            // it with that session's id when one exists.
            int driveId = -1;

            // Looked up once. Its Id goes into fahrlehrer_id of a new session, or -1 is stored
            // when no examiner is returned.
            Examiner currentExaminer = PersistanceDbServices.GetCurrentExaminer();

            List<int> openSessions = new List<int>();

            /*
             * Zuerst müssen offene Fahrstunden von diesem Schüler (in anderen Klassen!) beendet werden
             */

            var checkCommand = DatabaseServices.GetDbConnection().CreateCommand();

            // Looks for a session of this candidate that is still open (ende is null) in any other
            // class. Such a session is closed first, so it does not stay open once the candidate
            // moves to classId.
            checkCommand.CommandText = "select * from schueler_fahrstunden where schueler_id = " + candidateId + " and klasse_id <> " + classId + " and ende is null";

            var checkReader = checkCommand.ExecuteReader();

            // Only the first matching row is read, so at most one other-class id enters
            // openSessions per call.
            if (checkReader.Read())
            {
                openSessions.Add(Convert.ToInt32(checkReader["klasse_id"]));
            }

            checkReader.Close();

            // CloseCurrentSession also closes the open lernstand rows of that other class. When
            // useinterface is set, it also updates the transfer state.
            if (openSessions.Count > 0)
            {
                foreach (var session in openSessions)
                {
                    CloseCurrentSession(candidateId, session);
                }
            }


            var command = DatabaseServices.GetDbConnection().CreateCommand();

            // Second lookup: an open session that already exists in the requested class is kept
            // and only gets its type updated. This is how a change of session type reuses this
            // method.
            command.CommandText = "select * from schueler_fahrstunden where schueler_id = " + candidateId + " and klasse_id = " + classId + " and ende is null";

            var reader = command.ExecuteReader();

            if (reader.Read())
            {
                driveId = Convert.ToInt32(reader["id"]);
            }

            reader.Close();

            if (driveId == -1)
            {

                // No open session exists in this class. The call closes any open lernstand rows
                // left in this class before the new session row is inserted; its fahrstunden
                // update finds no open session here.
                CloseCurrentSession(candidateId, classId);

                // Without a start time the session starts now, and no drive-type columns are
                // filled.
                if (startTime == null)
                {
                    command.CommandText = "insert into schueler_fahrstunden(id, schueler_id, klasse_id, typ_id, start, fahrlehrer_id) values(" + DatabaseServices.GetInsertId("schueler_fahrstunden") + "," + candidateId + "," + classId + "," + sessionType + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', " + (currentExaminer?.Id ?? -1) + ")";
                }
                else
                {
                    var additionalGeneralType = "";

                    // Maps sessionDriveType to a column prefix: 2 gives ueberland, 3 gives
                    // autobahn, 4 gives nacht, and every other value, including the default 0,
                    // gives uebung.
                    switch (sessionDriveType)
                    {
                        case 2:
                            {
                                additionalGeneralType = "ueberland";
                                break;
                            }
                        case 3:
                            {
                                additionalGeneralType = "autobahn";
                                break;
                            }
                        case 4:
                            {
                                additionalGeneralType = "nacht";
                                break;
                            }
                        default:
                            {
                                additionalGeneralType = "uebung";
                                break;
                            }
                    }

                    // Sets the chosen flag column to 1 and fills its zeitvon, zeitbis and dauer
                    // columns. Example: type 3, a start of 14:30 and duration 45 give autobahn =
                    // 1, autobahnzeitvon '14:30', autobahnzeitbis '15:15' and autobahndauer 45.
                    // Only hours and minutes are kept, so 23:30 plus 45 minutes stores '00:15'.
                    // With duration 0 both times are equal.
                    command.CommandText = "insert into schueler_fahrstunden(id, schueler_id, klasse_id, typ_id, start, fahrlehrer_id, " +
                        additionalGeneralType + "," + additionalGeneralType + "zeitvon, " + additionalGeneralType + "zeitbis, " + additionalGeneralType + "dauer) values(" +
                        DatabaseServices.GetInsertId("schueler_fahrstunden") + "," + candidateId + "," + classId + "," + sessionType + ",'" + startTime?.ToString("yyyy-MM-dd HH:mm:ss") + "'" +
                        ", " + (currentExaminer?.Id ?? -1) + ",1,'"+ startTime?.ToString("HH:mm") + "','" + startTime?.AddMinutes(sessionDuration)
                        .ToString("HH:mm") + "'," + sessionDuration +")";
                }
                command.ExecuteNonQuery();
            }
            else
            {
                // An open session already exists in this class, so only its typ_id changes. Its
                // start time, examiner and drive-type fields stay as they were.
                UpdateSessionType(candidateId, sessionType, classId);
            }

            // Runs on both paths and makes classId the candidate's current class in schueler.
            command.CommandText = "update schueler set klasse_id = " + classId + " where id = " + candidateId;
            command.ExecuteNonQuery();

            // Transfer state 3 is set on every call here. CloseCurrentSession, by contrast, sets
            // -1 only when useinterface is configured.
            InterfaceDbServices.SetCandidateTransferState(candidateId, 3);
        }

        /// <summary>
        /// Changes typ_id on the candidate's open sessions in the given class; closed sessions keep
        /// their type. The arguments come in the order candidate, type, class, which differs from
        /// the order CreateSession uses.
        /// </summary>
        public static void UpdateSessionType(int candidateId, int sessionType, int classId)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "update schueler_fahrstunden set typ_id = " + sessionType + " where ende is null and schueler_id = " + candidateId + " and klasse_id = " + classId;

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Ends a candidate's open work. Each of the five per-area lernstand tables gets
        /// abgeschlossen = 1 and the current time on its open rows. Then the open
        /// schueler_fahrstunden rows get ende set to now. With the default currentClassId of -1 no
        /// class filter is added, so every class is closed; any other value limits both steps to
        /// that class. The method returns true whenever it does not throw.
        /// </summary>
        public static bool CloseCurrentSession(int candidateId, int currentClassId = -1)
        {
            // Table names are built as schueler_<name>beurteilung_lernstand, so each entry must
            // match an existing table, or its update throws.
            var taskTables = new List<string>() { "fahraufgabe", "basisausbildungaufgabe", "ausbildungsfahrt", "pruefungsvorbereitung", "testfahrtgetriebe" };

            var command = DatabaseServices.GetDbConnection().CreateCommand();

            foreach (var taskTable in taskTables)
            {
                // A new timestamp string is taken from DateTime.Now for each statement. The
                // lernstand rows and the session end can therefore differ by the time the loop
                // takes.
                command.CommandText = "update schueler_" + taskTable + "beurteilung_lernstand set abgeschlossen = 1, zeit = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where abgeschlossen is null and schueler_id = " + candidateId + (currentClassId == -1 ? "" : " and klasse_id = " + currentClassId);
                command.ExecuteNonQuery();
            }

            command.CommandText = "update schueler_fahrstunden set ende = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where ende is null and schueler_id = " + candidateId + (currentClassId == -1 ? "" : " and klasse_id = " + currentClassId);

            command.ExecuteNonQuery();

            // The transfer state is set to -1 only when the useinterface setting is a non-empty
            // string.
            if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("useinterface")))
            {
                InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
            }

            return true;
        }

        /// <summary>
        /// Performs the same closing steps as CloseCurrentSession, but always across all classes
        /// and with a caller-supplied endTime string. That string is written unparsed into both
        /// zeit and ende. The method does not change the transfer state.
        /// </summary>
        public static void CloseCandidateSessionWithSpecificEndTime(int candidateId, string endTime)
        {
            var taskTables = new List<string>() { "fahraufgabe", "basisausbildungaufgabe", "ausbildungsfahrt", "pruefungsvorbereitung", "testfahrtgetriebe" };

            var command = DatabaseServices.GetDbConnection().CreateCommand();

            // Added once and kept on the command, so every update in the loop and the final
            // session update use the same @endTime.
            command.Parameters.Add(new SqliteParameter("@endTime", endTime));

            foreach (var taskTable in taskTables)
            {
                command.CommandText = "update schueler_" + taskTable + "beurteilung_lernstand set abgeschlossen = 1, zeit = @endTime where abgeschlossen is null and schueler_id = " + candidateId;
                command.ExecuteNonQuery();
            }

            command.CommandText = "update schueler_fahrstunden set ende = @endTime where ende is null and schueler_id = " + candidateId;

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the protocol fields of one session: the reminder, both signatures, the date and,
        /// for each of the four drive types, a flag, a gfa flag, a start time, a computed end time
        /// and a duration. The target row is the explicit sessionId, or otherwise the newest
        /// session of the candidate in the named class. Returns false for a request that carries
        /// nodata. Otherwise it returns true only when an explicit sessionId was used.
        /// </summary>
        public static bool SaveSessionData(DecodedRequestData data)
        {

            if (data.RequestParameter.ContainsKey("nodata"))
            {
                return false;
            }

            // Needed only in the fallback where clause that picks the newest session of this
            // class.
            var examinationClassId = ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]);

            // Defaults to today. A missing or unparsable datum leaves this default in place,
            // because the parse exception is swallowed.
            var sessionDate = DateTime.Now.ToString("yyyy-MM-dd");

            try
            {
                sessionDate = DateTime.Parse(data.RequestParameter["datum"]).ToString("yyyy-MM-dd");
            }
            catch (Exception)
            {

            }

            var command = DatabaseServices.GetDbConnection().CreateCommand();

            var sql = "update schueler_fahrstunden set erinnerung = @erinnerung, unterschriftschueler = @unterschriftschueler, unterschriftfahrlehrer = @unterschriftfahrlehrer, datum = '" + sessionDate + "'";

            command.Parameters.Add(new SqliteParameter("@erinnerung", data.RequestParameter["erinnerung"]));
            // Spaces in both signature values are replaced with '+' before binding. The stored
            // text therefore carries '+' wherever the request value had a space.
            command.Parameters.Add(new SqliteParameter("@unterschriftschueler", data.RequestParameter["unterschriftschueler"].Replace(" ", "+")));
            command.Parameters.Add(new SqliteParameter("@unterschriftfahrlehrer", data.RequestParameter["unterschriftlehrer"].Replace(" ", "+")));

            // Each drive type adds five columns: <type>, <type>gfa, <type>zeitvon, <type>zeitbis
            // and <type>dauer. This list must therefore match the schueler_fahrstunden columns.
            var drivingTypes = new List<string>() { "ueberland", "nacht", "uebung", "autobahn" };

            foreach (var drivingType in drivingTypes)
            {
                string timeFromTo = "";

                try
                {
                    if (data.RequestParameter.ContainsKey(drivingType + "zeitvon"))
                    {
                        // The end time is start plus duration, formatted as HH:mm. Example:
                        // ueberlandzeitvon "09:15" with ueberlanddauer "90" gives "10:45", and
                        // 23:00 plus 90 gives "00:30". A missing dauer key, an empty duration or a
                        // malformed time throws inside the try and leaves zeitbis empty.
                        timeFromTo = DateTime.ParseExact(data.RequestParameter[drivingType + "zeitvon"], "HH:mm", CultureInfo.InvariantCulture).AddMinutes(double.Parse(data.RequestParameter[drivingType + "dauer"])).ToString("HH:mm");
                    }
                }
                catch (Exception) { }

                // A flag is 1 when its key is present at all, whatever its value, and 0 when the
                // key is absent.
                sql += ", " + drivingType + " = " + (data.RequestParameter.ContainsKey(drivingType) ? "1" : "0");
                sql += ", " + drivingType + "gfa = " + (data.RequestParameter.ContainsKey(drivingType + "gfa") ? "1" : "0");
                sql += ", " + drivingType + "zeitvon = @" + drivingType + "zeitvon";
                // The start time is bound as a parameter. An absent key stores an empty string
                // rather than NULL.
                command.Parameters.Add(new SqliteParameter("@" + drivingType + "zeitvon", data.RequestParameter.ContainsKey(drivingType + "zeitvon") ? data.RequestParameter[drivingType + "zeitvon"] : ""));
                sql += ", " + drivingType + "zeitbis = '" + timeFromTo + "'";
                // An absent or empty duration writes 0. Otherwise NumericLiteral normalises the
                // value, so a non-numeric duration throws and the whole save fails with that
                // exception.
                sql += ", " + drivingType + "dauer = " + (data.RequestParameter.ContainsKey(drivingType + "dauer") && !string.IsNullOrEmpty(data.RequestParameter[drivingType + "dauer"]) ? NumericLiteral(data.RequestParameter[drivingType + "dauer"]) : "0");
            }

            // A sessionId of "-1", or no sessionId at all, falls back to the highest id in
            // schueler_fahrstunden for this candidate and class, chosen by a subquery when the
            // statement runs. That path also reads the id key.
            sql += " where id = " + (data.RequestParameter.ContainsKey("sessionId") && data.RequestParameter["sessionId"] != "-1" ? NumericLiteral(data.RequestParameter["sessionId"]) : "(select max(id) from schueler_fahrstunden where schueler_id = " + NumericLiteral(data.RequestParameter["id"]) + " and klasse_id = " + examinationClassId + ")");

            command.CommandText = sql;

            command.ExecuteNonQuery();

            // The result only tells the caller which row selection was used, not whether any row
            // was changed.
            return data.RequestParameter.ContainsKey("sessionId") && data.RequestParameter["sessionId"] != "-1";
       }

        public static bool StoreDocumentation(DecodedRequestData data)
        {
            try
            {

                bool isCustomList = data.RequestParameter["dataId"].Contains("-");

                // The class of the candidate's current session is looked up on each call and
                // stamped on the row, together with that session's type.
                var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

                if (isCustomList)
                {
                    // The values are SQL fragments rather than data: numbers as text, quoted
                    // timestamps and the @elementId placeholder. Dictionary Keys and Values
                    // enumerate in the same order, so the joined column list and value list line
                    // up.
                    var valuesCustom = new Dictionary<string, string>()
                    {
                        { "id", DatabaseServices.GetInsertId("schueler_eigeneelemente").ToString() },
                        { "schueler_id", data.RequestParameter["candidateId"] },
                        { "klasse_id", currentClassId.ToString() },
                        { "element_id", "@elementId" },
                        { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                        { "typ_id", CandidateDataLoadDbServices.GetCurrentSessionType(Convert.ToInt32(data.RequestParameter["candidateId"]), currentClassId).ToString() }
                    };

                    var command = DatabaseServices.GetDbConnection().CreateCommand();

                    command.CommandText = "insert into schueler_eigeneelemente(" + string.Join(",", valuesCustom.Keys) + ") values(" + string.Join(",", valuesCustom.Values) + ")";
                    command.Parameters.Add(new SqliteParameter("@elementId", data.RequestParameter["dataId"]));

                    command.ExecuteNonQuery();
                }
                else
                {
                    // ExistingTable throws for a dataKey that yields no known table. This sends
                    // the call to the catch, which returns false, before any id is drawn.
                    var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "_dokumentation");

                    var values = new Dictionary<string, string>()
                    {
                        { "id", DatabaseServices.GetInsertId(tableName).ToString() },
                        { "schueler_id", data.RequestParameter["candidateId"] },
                        { "klasse_id", currentClassId.ToString() },
                        { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                        { "typ_id", CandidateDataLoadDbServices.GetCurrentSessionType(Convert.ToInt32(data.RequestParameter["candidateId"]), currentClassId).ToString() }
                    };

                    // Adds the item ids specific to each area. dataId is the item itself, and a
                    // second key (DriveId, TaskId or BaseEducationTaskId) carries its parent. The
                    // exception is grundfahraufgabe, where dataId is the task and AreaId is its
                    // area. The two fahrtechnisch keys use a column named <dataKey>_id. Any other
                    // key adds no item column.
                    switch (data.RequestParameter["dataKey"])
                    {
                        case "pruefungsvorbereitung":
                            {
                                values.Add("teilfahraufgabe_id", NumericLiteral(data.RequestParameter["dataId"]));
                                break;
                            }
                        case "ausbildungsfahrt":
                            {
                                values.Add("ausbildungsfahrtenteil_id", NumericLiteral(data.RequestParameter["dataId"]));
                                values.Add("ausbildungsfahrt_id", NumericLiteral(data.RequestParameter["DriveId"]));
                                break;
                            }
                        case "fahraufgabe":
                            {
                                values.Add("teilfahraufgabenaufgabe_id", NumericLiteral(data.RequestParameter["dataId"]));
                                values.Add("fahraufgabe_id", NumericLiteral(data.RequestParameter["TaskId"]));
                                break;
                            }
                        case "grundfahraufgabe":
                            {
                                values.Add("grundfahraufgabebereich_id", NumericLiteral(data.RequestParameter["AreaId"]));
                                values.Add("grundfahraufgabe_id", NumericLiteral(data.RequestParameter["dataId"]));
                                break;
                            }
                        case "basisausbildungaufgabe":
                            {
                                values.Add("basisausbildungunteraufgabe_id", NumericLiteral(data.RequestParameter["dataId"]));
                                values.Add("basisausbildungaufgabe_id", NumericLiteral(data.RequestParameter["BaseEducationTaskId"]));
                                break;
                            }
                        case "fahrtechnischerabschluss":
                        case "fahrtechnischevorbereitung":
                            {
                                values.Add(data.RequestParameter["dataKey"] + "_id", NumericLiteral(data.RequestParameter["dataId"]));
                                break;
                            }
                    }


                    var command = DatabaseServices.GetDbConnection().CreateCommand();

                    command.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // Any failure ends here: ExistingTable's ArgumentException, a FormatException from
                // NumericLiteral, or a database error.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes one documentation row by its id. A dataId containing '-' sends the delete to
        /// schueler_eigeneelemente instead. Both the table check and NumericLiteral throw on bad
        /// input, and the method then returns false.
        /// </summary>
        public static bool DeleteDocumentation(DecodedRequestData data)
        {
            try
            {

                bool isCustomList = data.RequestParameter["dataId"].Contains("-");

                var tableName = "schueler_" + data.RequestParameter["dataKey"] + "_dokumentation";

                if (isCustomList)
                {
                    tableName = "schueler_eigeneelemente";
                }

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                command.CommandText = "delete from " + ExistingTable(tableName) + " where id = " + NumericLiteral(data.RequestParameter["id"]);

                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts one rating of a documentation area into
        /// schueler_&lt;dataKey&gt;_dokumentationbewertung and returns the new id, or -1 when
        /// anything fails. Every call adds a row; earlier ratings are not replaced.
        /// </summary>
        public static int StoreDocumentationRating(DecodedRequestData data)
        {
            int id;

            try
            {
                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "_dokumentationbewertung");

                // The id is drawn before the row is built, so it can be returned after the insert.
                id = DatabaseServices.GetInsertId(tableName);
                var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

                var values = new Dictionary<string, string>()
                {
                    { "id", id.ToString() },
                    { "schueler_id", data.RequestParameter["candidateId"] },
                    { "klasse_id", currentClassId.ToString() },
                    { "bewertung", NumericLiteral(data.RequestParameter["value"]) },
                    { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                    { "typ_id", CandidateDataLoadDbServices.GetCurrentSessionType(Convert.ToInt32(data.RequestParameter["candidateId"]), currentClassId).ToString() }
                };

                // Only parent ids are added here. pruefungsvorbereitung and the two fahrtechnisch
                // keys store no extra column, whereas StoreDocumentation also stores the item id.
                switch (data.RequestParameter["dataKey"])
                {
                    case "pruefungsvorbereitung":
                        {
                            break;
                        }
                    case "ausbildungsfahrt":
                        {
                            values.Add("ausbildungsfahrt_id", NumericLiteral(data.RequestParameter["DriveId"]));
                            break;
                        }
                    case "fahraufgabe":
                        {
                            values.Add("fahraufgabe_id", NumericLiteral(data.RequestParameter["TaskId"]));
                            break;
                        }
                    case "grundfahraufgabe":
                        {
                            values.Add("grundfahraufgabebereich_id", NumericLiteral(data.RequestParameter["AreaId"]));
                            break;
                        }
                    case "basisausbildungaufgabe":
                        {
                            values.Add("basisausbildungaufgabe_id", NumericLiteral(data.RequestParameter["BaseEducationTaskId"]));
                            break;
                        }
                    case "fahrtechnischerabschluss":
                    case "fahrtechnischevorbereitung":
                        {
                            break;
                        }
                }

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                command.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";

                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return -1;
            }


            return id;
        }

        /// <summary>
        /// Deletes one rating row by id from the table that dataKey names. Returns false on any
        /// exception.
        /// </summary>
        public static bool DeleteDocumentationRating(DecodedRequestData data)
        {
            try
            {
                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "_dokumentationbewertung");

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                command.CommandText = "delete from " + tableName + " where id = " + NumericLiteral(data.RequestParameter["id"]);

                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps one rating per lernstand, candidate and item in a fahrtechnisch table. An existing
        /// row is updated, or deleted when value is "0"; otherwise a new row is inserted. dataField
        /// "ratingpreparation" selects the vorbereitung table and id column, and every other
        /// dataField selects the abschluss ones. Example: dataKey fahraufgabe with
        /// ratingpreparation targets schueler_fahraufgabebeurteilung_fahrtechnischevorbereitung.
        /// </summary>
        public static bool StoreRating(DecodedRequestData data)
        {
            try
            {
                string dataKey, dataIdKey;

                switch (data.RequestParameter["dataField"])
                {
                    case "ratingpreparation":
                        {
                            dataKey = "fahrtechnischevorbereitung";
                            dataIdKey = "fahrtechnischevorbereitung_id";
                            break;
                        }
                    default:
                        {
                            dataKey = "fahrtechnischerabschluss";
                            dataIdKey = "fahrtechnischerabschluss_id";
                            break;
                        }
                }


                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_" + dataKey);

                // Drawn before the existence check, but used only when no existing row is found.
                var id = DatabaseServices.GetInsertId(tableName);

                // GetCurrentEducationLevelId may insert a new open lernstand row as a side effect,
                // before anything is rated.
                var educationLevelId = GetCurrentEducationLevelId(data);
                var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

                var values = new Dictionary<string, string>()
                {
                    { "id", id.ToString() },
                    { "schueler_id", data.RequestParameter["candidateId"] },
                    { "klasse_id", currentClassId.ToString() },
                    { "lernstand_id", educationLevelId.ToString() },
                    { dataIdKey, NumericLiteral(data.RequestParameter["dataId"])},
                    { "bewertung", NumericLiteral(data.RequestParameter["value"]) },
                    { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" }
                };

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                // The lookup is keyed by lernstand, candidate and item, but not by class. The
                // first matching row is the one used.
                command.CommandText = "select * from " + tableName + " where lernstand_id = " + educationLevelId + " and schueler_id = " + data.RequestParameter["candidateId"] + " and " + dataIdKey + " = " + NumericLiteral(data.RequestParameter["dataId"]);

                var reader = command.ExecuteReader();
                string existingId = null;

                if (reader.Read())
                {
                    existingId = Convert.ToString(reader["id"]);
                }

                reader.Close();

                if (existingId != null)
                {
                    // value is compared as text, so only exactly "0" deletes; "0.0" updates the
                    // rating to 0. With no existing row, "0" takes the insert path and stores a
                    // rating of 0.
                    if (data.RequestParameter["value"] == "0")
                    {
                        command.CommandText = "delete from " + tableName + " where id = " + existingId;
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        command.CommandText = "update " + tableName + " set bewertung = " + NumericLiteral(data.RequestParameter["value"]) + " where id = " + existingId;
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    command.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores a summary grade (wertung_id) in schueler_&lt;dataKey&gt;beurteilung_bewertung for
        /// each candidate, session type, item and lernstand. It updates the matching row or inserts
        /// a new one. The session type is the part of dataField after its first ':'.
        /// </summary>
        public static bool StoreSummaryRating(DecodedRequestData data)
        {
            try
            {

                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_bewertung");

                var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

                var values = new Dictionary<string, string>()
                {
                    { "schueler_id", data.RequestParameter["candidateId"] },
                    { "klasse_id", currentClassId.ToString() },
                    { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" }
                };

                // Example: dataField "row:2" gives typ_id 2. Without a ':', IndexOf returns -1, so
                // the whole dataField is parsed, and a non-numeric value throws into the catch.
                var sessionTypeField = NumericLiteral(data.RequestParameter["dataField"].Substring(data.RequestParameter["dataField"].IndexOf(":") + 1));

                // a "row" rating goes into the row's id column, where LoadSummaryRatings reads it back as "bewertungreihe"
                var dataIdKey = !data.RequestParameter["dataField"].StartsWith("row") ? "kompetenzbereich_id" : new Dictionary<string, string> { { "pruefungsvorbereitung", "teilfahraufgabe_id" }, { "ausbildungsfahrt", "ausbildungsfahrtenteil_id" }, { "fahraufgabe", "teilfahraufgabenaufgabe_id" }, { "basisausbildungaufgabe", "basisausbildungunteraufgabe_id" } }[data.RequestParameter["dataKey"]];

                // Needed before the lookup because lernstand_id is part of the match. The call may
                // create a new open lernstand row.
                var educationLevelId = GetCurrentEducationLevelId(data);


                var selectSql = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and typ_id = " + sessionTypeField + " and " + dataIdKey + " = " + NumericLiteral(data.RequestParameter["dataId"]) + " and lernstand_id = " + educationLevelId;

                // For ausbildungsfahrt the drive id narrows the match and is stored on insert;
                // other keys use no extra column.
                switch (data.RequestParameter["dataKey"])
                {
                    case "ausbildungsfahrt":
                        {
                            selectSql += " and ausbildungsfahrt_id = " + NumericLiteral(data.RequestParameter["DriveId"]);
                            values.Add("ausbildungsfahrt_id", NumericLiteral(data.RequestParameter["DriveId"]));
                            break;
                        }
                }

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                command.CommandText = selectSql;

                var reader = command.ExecuteReader();
                string existingId = null;

                if (reader.Read())
                {
                    existingId = Convert.ToString(reader["id"]);
                }

                reader.Close();

                // An existing row only gets a new wertung_id; its zeit keeps the time of the first
                // save.
                if (existingId != null)
                {
                    command.CommandText = "update " + tableName + " set wertung_id = " + NumericLiteral(data.RequestParameter["value"]) + " where id = " + existingId;
                    command.ExecuteNonQuery();
                }
                else
                {
                    // The insert path adds id, item id, typ_id, wertung_id and lernstand_id to the
                    // base values. A "row" dataField with a dataKey missing from the column map
                    // has already thrown at that lookup.
                    values.Add("id", DatabaseServices.GetInsertId(tableName).ToString());
                    values.Add(dataIdKey, NumericLiteral(data.RequestParameter["dataId"]));

                    values.Add("typ_id", sessionTypeField);
                    values.Add("wertung_id", NumericLiteral(data.RequestParameter["value"]));

                    values.Add("lernstand_id", educationLevelId.ToString());

                    command.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts how often a fault occurred. value is the count stored in anzahl, and "0" removes
        /// the record. dataId is colon-separated: parts 0 and 3 are area-specific item ids, part 1
        /// is the kompetenzbereich, and part 2 is the fault id, or a custom element id when it
        /// contains '-'. Example: dataKey fahraufgabe with "12:3:7:40" matches
        /// teilfahraufgabenaufgabe_id 12, kompetenzbereich_id 3, fehler_id 7 and teilfahraufgabe_id
        /// 40.
        /// </summary>
        public static bool StoreFault(DecodedRequestData data)
        {
            // The split runs outside the try, so an exception from it reaches the caller. Indexing
            // a part that does not exist happens inside the try and returns false.
            var constraintParts = data.RequestParameter["dataId"].Split(':');

            try
            {
                bool isCustomList = constraintParts[2].Contains("-");

                var educationLevelId = GetCurrentEducationLevelId(data);
                var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

                // Custom elements are matched by element id and lernstand only. They are then
                // updated, deleted or inserted under the same count rules as the standard faults
                // below.
                if (isCustomList)
                {
                    var valuesCustom = new Dictionary<string, string>()
                    {
                        { "id", DatabaseServices.GetInsertId("schueler_eigeneelemente").ToString() },
                        { "schueler_id", data.RequestParameter["candidateId"] },
                        { "klasse_id", currentClassId.ToString() },
                        { "element_id", "@elementId" },
                        { "anzahl", NumericLiteral(data.RequestParameter["value"]) },
                        { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                        { "lernstand_id", educationLevelId.ToString() }
                    };

                    string existingId = null;

                    var command = DatabaseServices.GetDbConnection().CreateCommand();

                    command.Parameters.Add(new SqliteParameter("@elementId", constraintParts[2]));
                    command.CommandText = "select * from schueler_eigeneelemente where element_id = @elementId and lernstand_id = " + educationLevelId;

                    var reader = command.ExecuteReader();

                    if (reader.Read())
                    {
                        existingId = Convert.ToString(reader["id"]);
                    }

                    reader.Close();

                    if (existingId != null)
                    {
                        if (data.RequestParameter["value"] != "0")
                        {
                            command.CommandText = "update schueler_eigeneelemente set zeit = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', anzahl = " + NumericLiteral(data.RequestParameter["value"]) + " where id = " + existingId;
                        }
                        else
                        {
                            command.CommandText = "delete from schueler_eigeneelemente where id = " + existingId;
                        }
                        command.ExecuteNonQuery();
                    }
                    else if (data.RequestParameter["value"] != "0")
                    {
                        command.CommandText = "insert into schueler_eigeneelemente(" + string.Join(",", valuesCustom.Keys) + ") values(" + string.Join(",", valuesCustom.Values) + ")";
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Standard faults go to schueler_<dataKey>beurteilung_fehler. The switch below
                    // decides which parts fill which id columns and builds the matching lookup
                    // query.
                    var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_fehler");

                    var values = new Dictionary<string, string>()
                    {
                        { "id", DatabaseServices.GetInsertId(tableName).ToString() },
                        { "schueler_id", data.RequestParameter["candidateId"] },
                        { "klasse_id", currentClassId.ToString() },
                        { "kompetenzbereich_id", NumericLiteral(constraintParts[1]) },
                        { "fehler_id", NumericLiteral(constraintParts[2]) },
                        { "anzahl", NumericLiteral(data.RequestParameter["value"]) },
                        { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                        { "lernstand_id", educationLevelId.ToString() }
                    };

                    string selectSql = "";

                    // Parts 0 and 3 mean different things per area. For pruefungsvorbereitung and
                    // testfahrtgetriebe they are fahraufgabe_id and teilfahraufgabe_id. For
                    // basisausbildungaufgabe they are the sub-task and the task. grundfahraufgabe
                    // uses only part 0. For an unlisted dataKey, selectSql stays empty.
                    switch (data.RequestParameter["dataKey"])
                    {
                        case "pruefungsvorbereitung":
                        case "testfahrtgetriebe":
                            {
                                values.Add("fahraufgabe_id", NumericLiteral(constraintParts[0]));
                                values.Add("teilfahraufgabe_id", NumericLiteral(constraintParts[3]));
                                selectSql = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and fehler_id = " + NumericLiteral(constraintParts[2]) + " and teilfahraufgabe_id = " + NumericLiteral(constraintParts[3]) + " and fahraufgabe_id = " + NumericLiteral(constraintParts[0]) + " and kompetenzbereich_id = " + NumericLiteral(constraintParts[1]) + " and lernstand_id = " + educationLevelId;
                                break;
                            }
                        case "ausbildungsfahrt":
                            {
                                values.Add("ausbildungsfahrtenteil_id", NumericLiteral(constraintParts[3]));
                                values.Add("ausbildungsfahrt_id", NumericLiteral(constraintParts[0]));
                                // The area column is filled by a subquery at insert time from the
                                // drive's bereich_id, so the request does not carry it.
                                values.Add("ausbildungsfahrtbereich_id", "(select bereich_id from ausbildungsfahrtbeurteilung_ausbildungsfahrten where id = " + NumericLiteral(constraintParts[0]) + ")");
                                selectSql = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and fehler_id = " + NumericLiteral(constraintParts[2]) + " and ausbildungsfahrt_id = " + NumericLiteral(constraintParts[0]) + " and ausbildungsfahrtenteil_id = " + NumericLiteral(constraintParts[3]) + " and kompetenzbereich_id = " + NumericLiteral(constraintParts[1]) + " and lernstand_id = " + educationLevelId;
                                break;
                            }
                        case "fahraufgabe":
                            {
                                values.Add("teilfahraufgabe_id", NumericLiteral(constraintParts[3]));
                                values.Add("teilfahraufgabenaufgabe_id", NumericLiteral(constraintParts[0]));
                                selectSql = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and fehler_id = " + NumericLiteral(constraintParts[2]) + " and teilfahraufgabe_id = " + NumericLiteral(constraintParts[3]) + " and teilfahraufgabenaufgabe_id = " + NumericLiteral(constraintParts[0]) + " and kompetenzbereich_id = " + NumericLiteral(constraintParts[1]) + " and lernstand_id = " + educationLevelId;
                                break;
                            }
                        case "grundfahraufgabe":
                            {
                                values.Add("grundfahraufgabe_id", NumericLiteral(constraintParts[0]));
                                // As with ausbildungsfahrt, the area id is read from
                                // grundfahraufgaben by a subquery when the row is inserted.
                                values.Add("grundfahraufgabebereich_id", "(select bereich_id from grundfahraufgaben where id = " + NumericLiteral(constraintParts[0]) + ")");
                                selectSql = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and fehler_id = " + NumericLiteral(constraintParts[2]) + " and grundfahraufgabe_id = " + NumericLiteral(constraintParts[0]) + " and kompetenzbereich_id = " + NumericLiteral(constraintParts[1]) + " and lernstand_id = " + educationLevelId;
                                break;
                            }
                        case "basisausbildungaufgabe":
                            {
                                values.Add("basisausbildungunteraufgabe_id", NumericLiteral(constraintParts[0]));
                                values.Add("basisausbildungaufgabe_id", NumericLiteral(constraintParts[3]));
                                selectSql = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and fehler_id = " + NumericLiteral(constraintParts[2]) + " and basisausbildungunteraufgabe_id = " + NumericLiteral(constraintParts[0]) + " and basisausbildungaufgabe_id = " + NumericLiteral(constraintParts[3]) + " and kompetenzbereich_id = " + NumericLiteral(constraintParts[1]) + " and lernstand_id = " + educationLevelId;
                                break;
                            }
                    }

                    var command = DatabaseServices.GetDbConnection().CreateCommand();

                    string existingId = null;
                    command.CommandText = selectSql;

                    var reader = command.ExecuteReader();

                    if (reader.Read())
                    {
                        existingId = Convert.ToString(reader["id"]);
                    }

                    reader.Close();

                    // Count rules: an existing row with a value other than "0" gets anzahl and
                    // zeit updated. An existing row with "0" is deleted. No row with "0" does
                    // nothing. No row with any other value inserts a new record.
                    if (existingId != null)
                    {
                        if (data.RequestParameter["value"] != "0")
                        {
                            command.CommandText = "update " + tableName + " set zeit = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', anzahl = " + NumericLiteral(data.RequestParameter["value"]) + " where id = " + existingId;
                        }
                        else
                        {
                            command.CommandText = "delete from " + tableName + " where id = " + existingId;
                        }
                        command.ExecuteNonQuery();
                    }
                    else if (data.RequestParameter["value"] != "0")
                    {
                        command.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the closing assessment in schueler_&lt;dataKey&gt;beurteilung_abschluss, one row
        /// per candidate and lernstand, and per drive for ausbildungsfahrt. dataField picks the
        /// column that receives value, and an unlisted dataField writes bemerkungen. For
        /// testfahrtgetriebe the row instead holds the full test-drive record: rating, date, start
        /// and end time, the igo, ago and bab flags, and both signatures. Errors are logged and
        /// return false.
        /// </summary>
        public static bool StoreEndRating(DecodedRequestData data)
        {
            try
            {


                // Date is parsed with German culture rules, so day comes before month in numeric
                // text. An empty Date uses today.
                CultureInfo cultureInfo = new CultureInfo("de-DE");

                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_abschluss");

                var selectSql = "";

                var educationLevelId = GetCurrentEducationLevelId(data);

                switch (data.RequestParameter["dataKey"])
                {
                    case "ausbildungsfahrt":
                        {
                            selectSql = " and ausbildungsfahrt_id = " + NumericLiteral(data.RequestParameter["DriveId"]);
                            break;
                        }
                }

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                // The lookup reader is opened before columnKey is chosen. It is read only after
                // the switch, which does not touch the command.
                command.CommandText = "select * from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + selectSql + " and lernstand_id = " + educationLevelId;
                var reader = command.ExecuteReader();

                string existingId = null;
                string columnKey = "bemerkungen";

                switch (data.RequestParameter["dataField"])
                {
                    case "endrating":
                        {
                            columnKey = "einschaetzung_id";
                            break;
                        }
                    case "candidateendrating":
                        {
                            columnKey = "einschaetzung_schueler_id";
                            break;
                        }
                    case "examinerendrating":
                        {
                            columnKey = "einschaetzung_lehrer_id";
                            break;
                        }
                    case "dangersendrating":
                        {
                            columnKey = "loesungen";
                            break;
                        }
                    case "endratingremarks":
                        {
                            columnKey = "bemerkungen";
                            break;
                        }
                }

                if (reader.Read())
                {
                    existingId = Convert.ToString(reader["id"]);
                }

                reader.Close();

                if (existingId != null)
                {
                    // For testfahrtgetriebe every field of the record is rewritten on update, and
                    // columnKey takes RatingId, so value is ignored for this key.
                    if (data.RequestParameter["dataKey"] == "testfahrtgetriebe")
                    {
                        var valuesTest = new Dictionary<string, string>()
                        {
                            { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                            { columnKey, "@ratingId" },
                        };

                        command.Parameters.Add(new SqliteParameter("@ratingId", data.RequestParameter["RatingId"]));

                        // Date, StartTime, EndTime, RatingId and both signatures are read without
                        // a presence check. The Is* flags only check that the key is present and
                        // non-empty, so any non-empty text counts as 1.
                        valuesTest.Add("datum", "'" + (string.IsNullOrEmpty(data.RequestParameter["Date"]) ? DateTime.Now.ToString("yyyy-MM-dd") : DateTime.Parse(data.RequestParameter["Date"], cultureInfo).ToString("yyyy-MM-dd"))+ "'");
                        valuesTest.Add("zeitvon", "@startTime");
                        command.Parameters.Add(new SqliteParameter("@startTime", data.RequestParameter["StartTime"]));
                        valuesTest.Add("zeitbis", "@endTime");
                        command.Parameters.Add(new SqliteParameter("@endTime", data.RequestParameter["EndTime"]));
                        valuesTest.Add("igo", data.RequestParameter.ContainsKey("IsIgo") && !string.IsNullOrEmpty(data.RequestParameter["IsIgo"]) ? "1" : "0");
                        valuesTest.Add("ago", data.RequestParameter.ContainsKey("IsAgo") && !string.IsNullOrEmpty(data.RequestParameter["IsAgo"]) ? "1" : "0");
                        valuesTest.Add("bab", data.RequestParameter.ContainsKey("IsBab") && !string.IsNullOrEmpty(data.RequestParameter["IsBab"]) ? "1" : "0");
                        valuesTest.Add("unterschriftfahrlehrer", "@signatureExaminer");
                        command.Parameters.Add(new SqliteParameter("@signatureExaminer", data.RequestParameter["SignatureExaminer"]));
                        valuesTest.Add("unterschriftschueler", "@signatureCandidate");
                        command.Parameters.Add(new SqliteParameter("@signatureCandidate", data.RequestParameter["SignatureCandidate"]));

                        command.CommandText = "update " + tableName + " set " + string.Join(",", valuesTest.Select(x => x.Key + " = " + x.Value)) + " where id = " + existingId;
                    }
                    else
                    {
                        // For other keys only the chosen column and zeit change. value is bound as
                        // a parameter, so remark text needs no quoting.
                        command.CommandText = "update " + tableName + " set " + columnKey + " = @value, zeit = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where id = " + existingId;
                        command.Parameters.Add(new SqliteParameter("@value", data.RequestParameter["value"]));
                    }

                    command.ExecuteNonQuery();
                }
                else
                {
                    // The class is looked up only for a new row; an existing row keeps its class.
                    var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));
                    var values = new Dictionary<string, string>()
                    {
                        { "id", DatabaseServices.GetInsertId(tableName).ToString() },
                        { "schueler_id", data.RequestParameter["candidateId"] },
                        { "klasse_id", currentClassId.ToString() },
                        { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                        { columnKey, "@value" },
                        { "lernstand_id", educationLevelId.ToString() }
                    };

                    command.Parameters.Add(new SqliteParameter("@value", data.RequestParameter["value"]));

                    switch (data.RequestParameter["dataKey"])
                    {
                        case "ausbildungsfahrt":
                            {
                                values.Add("ausbildungsfahrt_id", NumericLiteral(data.RequestParameter["DriveId"]));
                                break;
                            }
                        case "testfahrtgetriebe":
                            {
                                // Replaces the @value placeholder with the numeric RatingId, so
                                // the new test-drive row stores the rating id in columnKey. The
                                // @value parameter stays bound but is not referenced.
                                values[columnKey] = NumericLiteral(data.RequestParameter["RatingId"]);

                                values.Add("datum", "'" + (string.IsNullOrEmpty(data.RequestParameter["Date"]) ? DateTime.Now.ToString("yyyy-MM-dd") : DateTime.Parse(data.RequestParameter["Date"], cultureInfo).ToString("yyyy-MM-dd")) + "'");
                                values.Add("zeitvon", "@startTime");
                                command.Parameters.Add(new SqliteParameter("@startTime", data.RequestParameter["StartTime"]));
                                values.Add("zeitbis", "@endTime");
                                command.Parameters.Add(new SqliteParameter("@endTime", data.RequestParameter["EndTime"]));
                                values.Add("igo", data.RequestParameter.ContainsKey("IsIgo") && !string.IsNullOrEmpty(data.RequestParameter["IsIgo"]) ? "1" : "0");
                                values.Add("ago", data.RequestParameter.ContainsKey("IsAgo") && !string.IsNullOrEmpty(data.RequestParameter["IsAgo"]) ? "1" : "0");
                                values.Add("bab", data.RequestParameter.ContainsKey("IsBab") && !string.IsNullOrEmpty(data.RequestParameter["IsBab"]) ? "1" : "0");
                                values.Add("unterschriftfahrlehrer", "@signatureExaminer");
                                command.Parameters.Add(new SqliteParameter("@signatureExaminer", data.RequestParameter["SignatureExaminer"]));
                                values.Add("unterschriftschueler", "@signatureCandidate");
                                command.Parameters.Add(new SqliteParameter("@signatureCandidate", data.RequestParameter["SignatureCandidate"]));

                                break;
                            }
                    }

                    command.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception x)
            {
                LoggingServices.Log("StoreEndRating Error: " + x.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks every closing assessment of the candidate as no longer valid (gueltig = 0); for
        /// ausbildungsfahrt this is limited to the one drive given in groupId. Errors are swallowed
        /// and the result is true in every case, so callers cannot detect a failure.
        /// </summary>
        public static bool CancelEndRatings(DecodedRequestData data)
        {
            try
            {
                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_abschluss");

                var selectSql = "";
                  
                switch (data.RequestParameter["dataKey"])
                {
                    case "ausbildungsfahrt":
                        {
                            selectSql = " and ausbildungsfahrt_id = " + NumericLiteral(data.RequestParameter["groupId"]);
                            break;
                        }
                }

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                command.CommandText = "update " + tableName + " set gueltig = 0 where schueler_id = " + NumericLiteral(data.RequestParameter["candidateId"]) + selectSql;

                command.ExecuteNonQuery();

            }
            catch (Exception)
            {

            }
                   return true;
        }

        /// <summary>
        /// Saves a free-text remark with an optional sketch in bemerkungen. A non-empty id updates
        /// that remark's text, sketch and time. Otherwise a new row with title and data key is
        /// inserted, but only when the text or the sketch is non-empty. Any exception returns
        /// false.
        /// </summary>
        public static bool StoreRemarks(DecodedRequestData data)
        {
            try
            {

                var id = data.RequestParameter.ContainsKey("id") ? data.RequestParameter["id"] : null;

                var command = DatabaseServices.GetDbConnection().CreateCommand();

                int candidateId = Convert.ToInt32(data.RequestParameter["candidateId"]);

                // An empty examinationClass falls back to the candidate's stored class id.
                // examinationClass is read without a presence check.
                var klassenId = (string.IsNullOrEmpty(data.RequestParameter["examinationClass"]) ? CandidateDataLoadDbServices.LoadCandidateClassId(candidateId) : ContentDbServices.GetExaminationClassIdFromName(data.RequestParameter["examinationClass"]));

                if (!string.IsNullOrEmpty(id))
                {
                    // Doubling single quotes keeps the remark text inside its SQL string literal;
                    // the sketch is bound as a parameter instead. Example: It's becomes 'It''s'.
                    command.CommandText = "update bemerkungen set bemerkung = '" + data.RequestParameter["value"].Replace("'", "''") + "',bemerkungskizze = @graphics, zeit = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where id = " + NumericLiteral(id);
                    command.Parameters.Add(new SqliteParameter("@graphics", data.RequestParameter["graphics"]));
                    command.ExecuteNonQuery();
                }
                else
                {

                    var values = new Dictionary<string, string>()
                    {
                        { "id", DatabaseServices.GetInsertId("bemerkungen").ToString() },
                        { "schueler_id", data.RequestParameter["candidateId"] },
                        { "klasse_id", klassenId.ToString() },
                        { "datakey", "@dataKey" },
                        { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                        { "bereich", "'" + data.RequestParameter["title"].Replace("'", "''")  + "'" },
                        { "bemerkung", "'" + data.RequestParameter["value"].Replace("'", "''") + "'" },
                        { "bemerkungskizze", "@graphics" }

                    };

                    command.Parameters.Add(new SqliteParameter("@dataKey", data.RequestParameter["dataKey"]));
                    command.Parameters.Add(new SqliteParameter("@graphics", data.RequestParameter["graphics"]));

                    // With neither text nor sketch nothing is stored, although an id from
                    // GetInsertId has already been drawn.
                    if (!string.IsNullOrEmpty(data.RequestParameter["value"]) || !string.IsNullOrEmpty(data.RequestParameter["graphics"]))
                    {
                        command.CommandText = "insert into bemerkungen(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes one remark by numeric id. There is no try, so a bad id throws to the caller.
        /// </summary>
        public static bool DeleteRemarks(DecodedRequestData data)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "delete from bemerkungen where id = " + NumericLiteral(data.RequestParameter["id"]);

            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Request wrapper. int.Parse runs outside the callee's try, so a non-numeric candidateId
        /// throws here instead of returning false.
        /// </summary>
        public static bool StoreAdditionalData(DecodedRequestData data)
        {
            return StoreAdditionalData(int.Parse(data.RequestParameter["candidateId"]), data.RequestParameter["field"], data.RequestParameter["value"]);
        }

        public static bool StoreAdditionalData(int candidateId, String field, String value)
        {
            try
            {
                var command = DatabaseServices.GetDbConnection().CreateCommand();

                command.CommandText = "delete from schueler_zusatzinfos where schueler_id = " + candidateId + " and feld = @field";
                command.Parameters.Add(new SqliteParameter("@field", field));
                command.ExecuteNonQuery();

                command.CommandText = "insert into schueler_zusatzinfos(schueler_id, feld, wert) values(" + candidateId + ",@field,@value)";
                command.Parameters.Add(new SqliteParameter("@value", value));
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the id of the open lernstand row (abgeschlossen is null) for the candidate's
        /// open session in the current class, and for ausbildungsfahrt also the given drive,
        /// creating that row when none exists. The rating and fault methods call this first so
        /// their rows attach to it. Without an open session the fahrstunde_id subquery yields NULL,
        /// the comparison matches nothing, and each call inserts another row.
        /// </summary>
        public static int GetCurrentEducationLevelId(DecodedRequestData data)
        {
            var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_lernstand");

            var selectSql = "";

            var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

            // Base values for a new row. fahrstunde_id is resolved by a subquery at insert time
            // rather than read in C#.
            var values = new Dictionary<string, string>()
            {
                { "fahrstunde_id", "(select id from schueler_fahrstunden where schueler_id = " + data.RequestParameter["candidateId"] + " and klasse_id = " + currentClassId + " and ende is null)" },
                { "zeit", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" },
                { "schueler_id", data.RequestParameter["candidateId"] }
            };

            switch (data.RequestParameter["dataKey"])
            {
                case "ausbildungsfahrt":
                    {
                        selectSql = " and ausbildungsfahrt_id = " + NumericLiteral(data.RequestParameter["DriveId"]);
                        values.Add("ausbildungsfahrt_id", NumericLiteral(data.RequestParameter["DriveId"]));
                        break;
                    }
            }

            var existingId = -1;

            var command = DatabaseServices.GetDbConnection().CreateCommand();

            // Matches on the session, the class and, for ausbildungsfahrt, the drive. The first
            // open row found is the one used.
            command.CommandText = "select * from " + tableName + " a where a.fahrstunde_id = (select id from schueler_fahrstunden b where b.schueler_id = " + data.RequestParameter["candidateId"] + " and b.klasse_id = " + currentClassId + "  and b.ende is null) and a.klasse_id = " + currentClassId + selectSql + " and abgeschlossen is null";

            var reader = command.ExecuteReader();

            if (reader.Read())
            {
                existingId = Convert.ToInt32(reader["id"]);
            }
            else
            {
                // The new row is inserted on a separate command while the reader is still open. id
                // and klasse_id are added only on this path.
                existingId = DatabaseServices.GetInsertId(tableName);

                values.Add("id", existingId.ToString());
                values.Add("klasse_id", currentClassId.ToString());

                var insertCommand = DatabaseServices.GetDbConnection().CreateCommand();
                insertCommand.CommandText = "insert into " + tableName + "(" + string.Join(",", values.Keys) + ") values(" + string.Join(",", values.Values) + ")";
                insertCommand.ExecuteNonQuery();
            }

            reader.Close();

            return existingId;
        }

        /// <summary>
        /// Marks the open lernstand row of the candidate's open session as finished, with the
        /// current time. The class comes from the request's examinationClassId, not from the
        /// current-session lookup. After this, the next rating call creates a fresh lernstand row.
        /// </summary>
        public static bool CloseCurrentEducationLevel(DecodedRequestData data)
        {
            var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_lernstand");

            var selectSql = "";

            switch (data.RequestParameter["dataKey"])
            {
                case "ausbildungsfahrt":
                    {
                        selectSql = " and ausbildungsfahrt_id = " + NumericLiteral(data.RequestParameter["DriveId"]);
                        break;
                    }
            }

            var command = DatabaseServices.GetDbConnection().CreateCommand();

            command.CommandText = "update " + tableName + " set abgeschlossen = 1, zeit = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where abgeschlossen is null and fahrstunde_id = (select id from schueler_fahrstunden where schueler_id = " + NumericLiteral(data.RequestParameter["candidateId"]) + " and klasse_id = " + NumericLiteral(data.RequestParameter["examinationClassId"]) + " and ende is null) and klasse_id = " + NumericLiteral(data.RequestParameter["examinationClassId"]) + selectSql;

            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Sets abgeschlossen = 1 on the candidate row; ReactivateCandidate sets it back to 0.
        /// Sessions are not closed here.
        /// </summary>
        public static bool FinishCandidate(DecodedRequestData data)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "update schueler set abgeschlossen = 1 where id = " + NumericLiteral(data.RequestParameter["id"]);

            command.ExecuteNonQuery();

            return true;
        }

        public static bool ReactivateCandidate(DecodedRequestData data)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText = "update schueler set abgeschlossen = 0 where id = " + NumericLiteral(data.RequestParameter["id"]);

            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Toggles a solution for the candidate. Any existing row for the same item and solution id
        /// is deleted, and a new one is inserted when value is exactly "1". Only fahraufgabe and
        /// ausbildungsfahrt name a constraint column. For other keys the column name is empty, the
        /// SQL fails, and the result is false.
        /// </summary>
        public static bool StoreSolution(DecodedRequestData data)
        {
            try
            {
                var constraintField = "";

                var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "_loesungen");

                var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

                switch (data.RequestParameter["dataKey"])
                {
                    case "fahraufgabe":
                        {
                            constraintField = "fahraufgabe_id";
                            break;
                        }
                    case "ausbildungsfahrt":
                        {
                            constraintField = "ausbildungsfahrt_id";
                            break;
                        }
                }

                var command = DatabaseServices.GetDbConnection().CreateCommand();
                command.CommandText = "delete from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and " + constraintField + " = " + NumericLiteral(data.RequestParameter["dataId"]) + " and loesung_id = " + NumericLiteral(data.RequestParameter["id"]);

                command.ExecuteNonQuery();

                if (data.RequestParameter["value"] == "1")
                {
                    command.CommandText = "insert into " + tableName + "(schueler_id, klasse_id, " + constraintField + ", loesung_id, zeit) values(" + data.RequestParameter["candidateId"] + "," + currentClassId + "," + NumericLiteral(data.RequestParameter["dataId"]) + "," + NumericLiteral(data.RequestParameter["id"]) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When activated is anything other than "1", inserts a deactivation row for a rating task
        /// under the current lernstand. When activated is "1", deletes that row instead. There is
        /// no try, so errors reach the caller.
        /// </summary>
        public static bool SetRatingTaskActivation(DecodedRequestData data)
        {
            var command = DatabaseServices.GetDbConnection().CreateCommand();

            string constraintField = null;

            // Called first so the deactivation is tied to the current lernstand; the call may
            // create that row.
            var educationLevelId = GetCurrentEducationLevelId(data);
            var currentClassId = CandidateDataLoadDbServices.GetCurrentSessionExaminationClass(Convert.ToInt32(data.RequestParameter["candidateId"]));

            var tableName = ExistingTable("schueler_" + data.RequestParameter["dataKey"] + "beurteilung_deaktivierung");

            switch (data.RequestParameter["dataKey"])
            {
                case "fahraufgabe":
                    {
                        constraintField = "fahraufgabe_id";
                        break;
                    }
                case "ausbildungsfahrt":
                    {
                        constraintField = "ausbildungsfahrt_id";
                        break;
                    }
                case "basisausbildungaufgabe":
                    {
                        constraintField = "basisausbildungaufgabe_id";
                        break;
                    }
                case "pruefungsvorbereitung":
                case "testfahrtgetriebe":
                    {
                        constraintField = "teilfahraufgabe_id";
                        break;
                    }
            }

            if (data.RequestParameter["activated"] != "1")
            {
                command.CommandText = "insert into " + tableName + "(id, schueler_id, klasse_id, lernstand_id, " + constraintField + ", zeit) values(" + DatabaseServices.GetInsertId(tableName) + "," + data.RequestParameter["candidateId"] + "," + currentClassId + "," + educationLevelId + "," + NumericLiteral(data.RequestParameter["id"]) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
            }
            else
            {
                command.CommandText = "delete from " + tableName + " where schueler_id = " + data.RequestParameter["candidateId"] + " and lernstand_id = " + educationLevelId + " and " + constraintField + " = " + NumericLiteral(data.RequestParameter["id"]);
            }

            command.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Moves a candidate's assessment data between class 5 and class 18 by rewriting klasse_id
        /// in every schueler_ table and in bemerkungen, except schueler_zusatzinfos and
        /// schueler_klassen. Any other target returns 0 at once. Otherwise it returns the number of
        /// rows whose klasse_id changed, or 0 when anything fails and the transaction is rolled
        /// back.
        /// </summary>
        public static int RewriteExaminationClassDataBtoB197OrB197ToB(int candidateId, int newClassId)
        {
            int previousClassId = 5; // B
            int updateRows = 0;

            // Example: newClassId 18 sets previousClassId to 5, so only rows currently in class 5
            // move.
            if (newClassId != 5 && newClassId != 18)
                return 0;

            if (newClassId == 5)
                previousClassId = 18; // B197

            if (newClassId == 18)
                previousClassId = 5; // B

            List<String> tables = DatabaseServices.GetTables().Where(s => (s.StartsWith("schueler_") || s == "bemerkungen") && s != "schueler_zusatzinfos" && s != "schueler_klassen").ToList();
            // The subset of those tables that have a typ_id column; it is used only when moving to
            // class 18.
            List<String> typeTables = DatabaseServices.GetTablesIfColumnExists(tables, "typ_id");

            var connection = DatabaseServices.GetDbConnection();
            var command = connection.CreateCommand();

            // A single transaction covers all the tables, so a failure in any one of them undoes
            // the changes already made to earlier tables.
            using (var transaction = connection.BeginTransaction())
            {
                command.Transaction = transaction;
                try
                {
                    foreach (var table in tables)
                    {
                        command.CommandText = "update " + table + " SET klasse_id = " + newClassId + " where schueler_id = " + candidateId + " and klasse_id = " + previousClassId;
                        command.ExecuteNonQuery();

                        // changes() reports the rows affected by the most recent statement on this
                        // connection, so it must run right after the klasse_id update and before
                        // the typ_id update. Example: 3 rows in one table and 2 in another give 5.
                        command.CommandText = "select changes()";

                        var resultQuery = command.ExecuteReader();

                        while (resultQuery.Read())
                        {
                            int changes = Convert.ToInt32(resultQuery["changes()"]);
                            updateRows = updateRows + changes;
                        }

                        resultQuery.Close();

                        if (newClassId == 18)
                        {
                            if (typeTables.Contains(table))
                            {
                                // When moving to 18, typ_id 0 becomes 1 in every row of the
                                // candidate in that table, with no class filter. These rows are
                                // not added to the count.
                                command.CommandText = "update " + table + " SET typ_id = 1 where schueler_id = " + candidateId + " and typ_id = 0";
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    LoggingServices.Log(ex.Message + "\n" + ex.StackTrace);
                    transaction.Rollback();
                    updateRows = 0;
                }
            }

            return updateRows;
        }

        /// <summary>
        /// Returns tableName unchanged when the database has a table of that name, compared
        /// case-insensitively, and throws ArgumentException otherwise. Callers build names from
        /// request text and rely on this check before concatenating them into SQL. The table list
        /// is read again on every call.
        /// </summary>
        private static string ExistingTable(string tableName)
        {
            if (!DatabaseServices.GetTables().Contains(tableName, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown table: " + tableName);
            }

            return tableName;
        }

        /// <summary>
        /// Parses value as an invariant-culture decimal and returns its invariant text, so only a
        /// number reaches concatenated SQL. Surrounding whitespace, a sign and a '.' are accepted.
        /// Thousands separators, exponents and ',' as the decimal mark throw FormatException, and
        /// null throws ArgumentNullException. Example: " -3.50 " returns "-3.50", and "1,5" throws.
        /// </summary>
        private static string NumericLiteral(string value)
        {
            return decimal.Parse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
    }
}
