/*
 * Keeps the app's SQLite database file and gives each thread its own open connection to it,
 * installing the bundled database resource whenever the file is missing. CheckDbVersion compares
 * the installed database's metadata version with the bundled one. When migration is due, it keeps
 * the installed file under a versioned name and deletes it, so the next GetDbConnection installs a
 * fresh bundled copy; MigrateDatabase then copies user rows from the kept file across. The other
 * methods read, repair, clear, renumber or copy data through the same per-thread connection.
 * CloseConnection has to run before any step that copies, deletes or replaces the database file.
 */
using Android.OS;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using Mono.Data.Sqlite;

using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Database {

    using System.IO;

public class DatabaseServices {

    #region private fields
    /// <summary>
    /// Static but not thread-static, so one SetupUnitTestingMode call switches every thread to unit
    /// testing mode; nothing in this class sets it back to false.
    /// </summary>
    static bool isUnitTesting = false;

    static string unitTestingDatabasePath;
    #endregion private fields

    #region private properties

    // One connection for each thread: the web server answers requests on several threads at once.
    [field: ThreadStatic]
    static SqliteConnection _dbConnection {
        get;
        set;
    }

    /// <summary>
    /// Reset to false at the start of each CheckDbVersion call and set to true only when that call
    /// takes the migration path.
    /// </summary>
    public static bool IsCandidateMigrationUpload { get; set; }

    #endregion private properties

    #region internal functions

    /// <summary>
    /// Replaces the calling thread's connection with one opened on the given path. GetDbConnection
    /// keeps returning it on this thread while it is not null, though GetDbConnection still checks
    /// the default path from GetDbPath and installs the bundled file there if it is missing.
    /// </summary>
    public static void SetDbConnection(string dbPath) {
        _dbConnection = new SqliteConnection("Data Source=" + dbPath + ";Version=3;");
        _dbConnection.Open();
    }

    public static void SetupUnitTestingMode(string databasePath) {
        unitTestingDatabasePath = databasePath;
        isUnitTesting = true;
    }

    /// <summary>
    /// The default file name in the Personal folder is used unless the "db.path" setting is
    /// non-empty; the setting is read on each call, so every method that calls this sees the
    /// current value.
    /// </summary>
    private static string GetDbPath() {
        var dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                                  "lernverlauf.s3db");

        if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("db.path"))) {
            dbPath = ConfigurationServices.GetConfigSetting("db.path");
        }

        return dbPath;
    }
    #endregion internal functions

    #region public functions

    /// <summary>
    /// Every call on a thread returns that thread's open connection; it is opened on the first call
    /// and after CloseConnection. In unit testing mode the method returns null, so callers that use
    /// the result directly fail there.
    /// </summary>
    public static SqliteConnection GetDbConnection() {
        if (isUnitTesting) {
            return null;
        }

        // The existence check runs on every call, even when this thread already has an open
        // connection. CheckDbVersion and the migration path rely on this: after the installed file
        // is deleted, the next call writes the bundled database resource in its place and opens
        // that fresh copy.
        var dbPath = GetDbPath();

        // Extract DB-File if not existing
        if (!File.Exists(dbPath)) {
            var fileInfo = new FileInfo(dbPath);
            // Creates the missing parent directories, since File.WriteAllBytes does not.
            fileInfo.Directory.Create();
            File.WriteAllBytes(dbPath, WebserviceHost.Instance.RessourceLoader.ReadRessource("lernverlauf.s3db"));
            LoggingServices.Log("installing database", LoggingServices.LogLevel.AppCenter);
        }
        // The connection is opened lazily, once per thread, and reused until CloseConnection sets
        // the field back to null.
        if (_dbConnection == null) {
            _dbConnection = new SqliteConnection("Data Source=" + dbPath + ";Version=3;");
            _dbConnection.Open();
        }
        return _dbConnection;
    }

    /// <summary>
    /// Must run before the database is in regular use, as on the migration path it closes this
    /// thread's connection and replaces the installed file. When no installed file exists it
    /// returns at once with the flag false, and the first GetDbConnection installs the bundled
    /// database.
    /// </summary>
    public static void CheckDbVersion() {
        IsCandidateMigrationUpload = false;
        if (!File.Exists(GetDbPath())) {
            return;
        }

        // bundledVersion is read from the bundled database resource and installedVersion from the
        // installed database. Migration runs when the installed version is lower than the bundled one.
        string bundledVersion = "";
        string installedVersion = "";
        // The bundled resource is written to a temporary file only so its metadata table can be
        // queried; the file is deleted at the end of the method.
        var tempTestDatabasePath = Path.Combine(Path.GetTempPath(), "lernverlauf.s3db");
        File.WriteAllBytes(tempTestDatabasePath, WebserviceHost.Instance.RessourceLoader.ReadRessource("lernverlauf.s3db"));
        try {
            var tempTestDbConnection = new SqliteConnection("Data Source=" + tempTestDatabasePath + ";Version=3;");
            tempTestDbConnection.Open();
            var command = tempTestDbConnection.CreateCommand();
            command.CommandText = "select * from metadata where key = 'dbversion'";
            var reader = command.ExecuteReader();
            if (reader.Read()) {
                bundledVersion = Convert.ToString(reader["value"]);
            }

            command.Dispose();
            reader.Close();
            tempTestDbConnection.Close();

            // The installed file exists at this point, so GetDbConnection opens it rather than
            // installing the bundled copy.
            command = GetDbConnection().CreateCommand();
            command.CommandText = "select * from metadata where key = 'dbversion'";
            reader = command.ExecuteReader();
            if (reader.Read()) {
                installedVersion = Convert.ToString(reader["value"]);
            }

            command.Dispose();
            reader.Close();

            // Both versions are compared part by part as version numbers, whatever the culture
            // ("1" reads as "1.0", and "1.10" is newer than "1.9"). Any exception in this block,
            // including a parse failure on an empty version string, also leads to the migration
            // path below.
            if (Version.Parse(installedVersion.Contains(".") ? installedVersion : installedVersion + ".0") < Version.Parse(bundledVersion.Contains(".") ? bundledVersion : bundledVersion + ".0")) {
                // Thrown on purpose to enter the migration path in the catch block. Example:
                // installed "4" becomes 4.0, bundled "4.1" stays 4.1, and 4.0 < 4.1 takes the
                // migration path; an equal or newer installed version skips it.
                throw new Exception();
            }
        } catch (Exception) {
            // The connection is closed first so the installed file can be copied and deleted while
            // no connection on this thread holds it.
            CloseConnection();
            // The kept copy is named after the bundled version: for bundled "4.1" the installed
            // file is kept as "lernverlauf.s3db.4.1" beside it, overwriting any earlier copy of
            // that name. If the bundled version was never read, the name just ends in a dot.
            File.Copy(GetDbPath(), GetDbPath() + "." + bundledVersion, true);
            // After the delete, the GetDbConnection call inside MigrateDatabase finds no file and
            // installs the bundled database, which is the schema the old rows are copied into.
            File.Delete(GetDbPath());

            LoggingServices.Log("updating database to version " + bundledVersion, LoggingServices.LogLevel.AppCenter);
            IsCandidateMigrationUpload = true;
            MigrateDatabase(GetDbPath() + "." + bundledVersion, installedVersion, bundledVersion);
        }
        File.Delete(tempTestDatabasePath);
    }

    /// <summary>
    /// Acts only on the calling thread's connection; connections of other threads stay open. The
    /// forced collection and the wait for finalizers run before the field is cleared, so finalizers
    /// of commands and readers that were not disposed run before the caller goes on to copy, delete
    /// or replace the file.
    /// </summary>
    public static void CloseConnection() {
        if (_dbConnection != null) {
            _dbConnection.Close();
            _dbConnection.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            _dbConnection = null;
        }
    }

    /// <summary>
    /// Derives the next id from the largest id in the table: ids 1, 4 and 7 give 8. For an empty
    /// table max(id) is NULL, the column comes back as DBNull and the result is 1. The value is
    /// only read, not reserved, so it stays the same until a row with it is inserted.
    /// </summary>
    public static int GetInsertId(string table) {
        var insertId = 1;
        var command = GetDbConnection().CreateCommand();
        command.CommandText = "select max(id) + 1 as insertid from " + table;
        var reader = command.ExecuteReader();
        if (reader.Read()) {
            insertId = reader["insertid"] == DBNull.Value ? 1 : Convert.ToInt32(reader["insertid"]);
        }

        reader.Close();
        return insertId;
    }

    /// <summary>
    /// Returns every name of type table in sqlite_master, which includes SQLite's own tables such
    /// as sqlite_sequence when they exist; callers filter by prefix.
    /// </summary>
    public static List<string> GetTables() {
        var tables = new List<string>();
        var command = GetDbConnection().CreateCommand();
        command.CommandText = "select name from sqlite_master where type = 'table'";
        var reader = command.ExecuteReader();
        while (reader.Read()) {
            tables.Add(Convert.ToString(reader["name"]));
        }
        reader.Close();
        return tables;
    }

    public static List<string> GetTablesIfColumnExists(List<string> tablesToCheck, string columnNameToCheck) {
        var filteredTables = new List<string>();
        var found = false;
        var command = GetDbConnection().CreateCommand();
        foreach (var table in tablesToCheck) {
            found = false;
            command.CommandText = "PRAGMA table_info(" + table + ")";
            var reader = command.ExecuteReader();
            while (reader.Read()) {
                var name = Convert.ToString(reader["name"]);
                if (columnNameToCheck.Equals(name)) {
                    found = true;
                }
            }
            reader.Close();
            if (found) {
                filteredTables.Add(table);
            }
        }
        return filteredTables;
    }

    /// <summary>
    /// Empties, but does not drop, every table whose name starts with "schueler_" plus the four
    /// named tables. All deletes run in one transaction: if any of them fails, the error is logged,
    /// everything is rolled back and no exception reaches the caller.
    /// </summary>
    public static void DeleteAllUserData() {
        var tablesToRemove =
            DatabaseServices.GetTables().Where(x => x.StartsWith("schueler_") || x.Equals("schueler") ||
                                                    x.Equals("einstellungen")
                                                    || x.Equals("eigeneelemente") || x.Equals("bemerkungen")).ToList();

        var connection = DatabaseServices.GetDbConnection();
        var command = connection.CreateCommand();
        var trans = connection.BeginTransaction();
        command.Transaction = trans;
        try {
            foreach (var table in tablesToRemove) {
                command.CommandText = "delete from " + table;
                command.ExecuteNonQuery();
            }

            trans.Commit();
        } catch (Exception exc) {
            LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
            trans.Rollback();
        } finally {
            trans.Dispose();
        }
    }

    /// <summary>
    /// Writes a byte copy of the current database file to the public Downloads folder while the
    /// connection stays open. For additionalText "test" the name is "lernverlauf_dev_", then the
    /// local time as yyyyMMdd_HHmmss_fff, then "_test_.s3db".
    /// </summary>
    public static void CopyDatabaseFileToDownloadFolderAndroid(string additionalText) {
        var downloadDirPath =
            Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).
            AbsolutePath;

        var filename = "lernverlauf_dev_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + additionalText + "_.s3db";
        String path = Path.Combine(downloadDirPath, filename);

        byte[] bytes = File.ReadAllBytes(GetDbPath());
        File.WriteAllBytes(path, bytes);
    }

    public static void CopyDevelopmentDatabaseFileToAppDatabaseAndroid(string devDb) {
        // The app database is deleted only after the source file was read, so a missing or
        // unreadable source leaves it in place. The connection is closed first, as the file is
        // replaced.
        var downloadDirPath =
            Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).
            AbsolutePath;
        String path = Path.Combine(downloadDirPath, devDb);
        byte[] bytes = File.ReadAllBytes(path);
        CloseConnection();
        File.Delete(GetDbPath());
        // This thread's field is null after CloseConnection, so its next GetDbConnection call
        // opens the replaced file.
        File.WriteAllBytes(GetDbPath(), bytes);
    }

    /// <summary>
    /// Copies the rows of the learner, settings, instructor, remark and own element tables from the
    /// attached old file into the current database. The current database must already have every
    /// column the old table has.
    /// </summary>
    public static void MigrateDatabase(string oldDatabaseFile, string oldVersion, string newVersion) {
        try {
            var dbConnection = DatabaseServices.GetDbConnection();
            var command = dbConnection.CreateCommand();
            // The kept old file is attached to the connection on the freshly installed database,
            // so one statement can read from olddb and write into the new tables.
            command.CommandText = "attach database '" + oldDatabaseFile + "' as olddb";
            command.ExecuteNonQuery();
            // SQLite's like is case-insensitive for ASCII letters, and the pattern 'schueler%'
            // matches the schueler table itself as well as every schueler_ table.
            command.CommandText =
                "select name from olddb.sqlite_master where type = 'table' and (name like 'schueler%' or name = 'einstellungen' or name = 'fahrlehrer' or name = 'bemerkungen' or name = 'eigeneelemente')";
            var reader = command.ExecuteReader();
            var tables = new List<string>();
            while (reader.Read()) {
                tables.Add(Convert.ToString(reader["name"]));
            }
            reader.Close();
            var tableValues = new Dictionary<string, List<string>>();
            foreach (var table in tables) {
                command.CommandText = "select * from olddb." + table;
                reader = command.ExecuteReader();
                // Column names are taken only when a first row exists, so a table with no rows
                // never enters tableValues and nothing is copied for it.
                if (reader.Read()) {
                    var columnName = new List<string>();
                    for (var i = 0; i < reader.FieldCount; i++) {
                        columnName.Add(reader.GetName(i));
                    }
                    tableValues[table] = columnName;
                }
                reader.Close();
            }
            foreach (var table in tableValues) {
                // The column list comes from the old table, so columns that exist only in the new
                // table get their defaults, and the column order in either table does not matter.
                // Example: an old schueler table with id and name gives "insert into
                // schueler(id,name) select id,name from olddb.schueler". Any failing insert ends
                // the whole method in the catch block.
                command.CommandText = "insert into " + table.Key + "(" + string.Join(",", table.Value) + ") select " +
                                      string.Join(",", table.Value) + " from olddb." + table.Key;
                command.ExecuteNonQuery();
            }
            command.CommandText = "detach database olddb";
            command.ExecuteNonQuery();
            // Closed here so the calls below start from a new connection to the new file, with
            // olddb no longer attached.
            CloseConnection();


            // migrate transfer-state of candidates with remarks
            DataMigrationServices.SetCandidatesWithRemarksAsTransferStateToSend(GetDbConnection());

            // Runs only when the old version has a dot and the new one does not: old "1.5" to new
            // "2" runs it, while old "2" to new "3" and old "1.5" to new "1.6" do not. The kept
            // old file is opened on its own connection, since olddb was detached above.
            if (oldVersion.Contains(".") && !newVersion.Contains(".")) {
                // migrate custom items
                var oldDbConnection = new SqliteConnection("Data Source=" + oldDatabaseFile + ";Version=3;");
                oldDbConnection.Open();
                DataMigrationServices.MigrateCustomItems(oldDbConnection, DatabaseServices.GetDbConnection());
                oldDbConnection.Close();
            }

        } catch (Exception exc) {
            LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
            // The installed file was deleted before the migration; a failed migration puts it back
            // from its kept copy, so the app goes on with the learners' data as it was.
            CloseConnection();
            File.Copy(oldDatabaseFile, GetDbPath(), true);
        }
    }

    /// <summary>
    /// For each schueler row without an entry in schueler_klassen, adds one and writes the same
    /// klasse_id into every listed table for that schueler. The klasse_id comes from the schueler
    /// row, or is 5 where it is null. Example: schueler 12 with a null klasse_id gets the row (12,
    /// 5), and each listed table runs "UPDATE ... SET klasse_id = 5 WHERE schueler_id = 12".
    /// </summary>
    public static void SetMultiClasses() {
        var errorPairs = new List<Tuple<int, int>>();
        var updateViaCandidateIdAccordingTableList = new List<string>();
        updateViaCandidateIdAccordingTableList.Add("schueler_abschlussmarkierungen");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrt_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrt_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrt_dokumentationbewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrt_loesungen");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_abschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_bewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_deaktivierung");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_fahrtechnischerabschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_fahrtechnischevorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_fehler");
        updateViaCandidateIdAccordingTableList.Add("schueler_ausbildungsfahrtbeurteilung_lernstand");

        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabe_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabe_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabe_dokumentationbewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_abschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_bewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_deaktivierung");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_fahrtechnischerabschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_fahrtechnischevorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_fehler");
        updateViaCandidateIdAccordingTableList.Add("schueler_basisausbildungaufgabebeurteilung_lernstand");
        updateViaCandidateIdAccordingTableList.Add("schueler_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_eigeneelemente");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabe_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabe_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabe_dokumentationbewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabe_loesungen");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_abschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_bewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_deaktivierung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_fahrtechnischerabschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_fahrtechnischevorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_fehler");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahraufgabebeurteilung_lernstand");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrstunden");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischerabschluss_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischerabschluss_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischerabschluss_dokumentationbewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischerabschluss_pruefungsvorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischevorbereitung_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischevorbereitung_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischevorbereitung_dokumentationbewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_fahrtechnischevorbereitung_pruefungsvorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_grundfahraufgabe_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_grundfahraufgabe_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_grundfahraufgabe_dokumentationbewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitung_bemerkung");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitung_dokumentation");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_abschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_bewertung");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_deaktivierung");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_fahrtechnischerabschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_fahrtechnischevorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_fehler");
        updateViaCandidateIdAccordingTableList.Add("schueler_pruefungsvorbereitungbeurteilung_lernstand");
        updateViaCandidateIdAccordingTableList.Add("schueler_schlechtbewertungen");
        updateViaCandidateIdAccordingTableList.Add("schueler_testfahrtgetriebebeurteilung_abschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_testfahrtgetriebebeurteilung_deaktivierung");
        updateViaCandidateIdAccordingTableList.Add("schueler_testfahrtgetriebebeurteilung_fahrtechnischerabschluss");
        updateViaCandidateIdAccordingTableList.Add("schueler_testfahrtgetriebebeurteilung_fahrtechnischevorbereitung");
        updateViaCandidateIdAccordingTableList.Add("schueler_testfahrtgetriebebeurteilung_fehler");
        updateViaCandidateIdAccordingTableList.Add("schueler_testfahrtgetriebebeurteilung_lernstand");
        try {
            // The left join with "b.schueler_id IS NULL" keeps exactly the schueler rows that have
            // no schueler_klassen row.
            var command = DatabaseServices.GetDbConnection().CreateCommand();
            command.CommandText =
                "SELECT a.id, a.klasse_id FROM schueler a LEFT JOIN schueler_klassen b ON a.id = b.schueler_id WHERE b.schueler_id IS NULL";
            var reader = command.ExecuteReader();
            while (reader.Read()) {
                var klasseId = 5;
                if (reader["klasse_id"] != DBNull.Value) {
                    klasseId = Convert.ToInt32(reader["klasse_id"]);
                }
                errorPairs.Add(new Tuple<int, int>(Convert.ToInt32(reader["id"]), klasseId));
            }
            reader.Close();
            // All pairs are read and the reader closed before any write, so no statement runs on
            // this connection while the reader is still open.
            var insertNewCommand = DatabaseServices.GetDbConnection().CreateCommand();
            foreach (var entry in errorPairs) {
                insertNewCommand.CommandText = "INSERT INTO schueler_klassen (schueler_id, klasse_id) VALUES (" +
                                               entry.Item1.ToString() + ", " + entry.Item2.ToString() + ")";
                insertNewCommand.ExecuteNonQuery();
                // There is no transaction: if an insert or update fails, for instance on a listed
                // table that does not exist, the error is logged and the remaining pairs and
                // tables are skipped, while the statements already run stay applied.
                foreach (var table in updateViaCandidateIdAccordingTableList) {
                    insertNewCommand.CommandText = "UPDATE " + table + " SET klasse_id = " + entry.Item2.ToString() +
                                                   " WHERE schueler_id =  " + entry.Item1.ToString();
                    insertNewCommand.ExecuteNonQuery();
                }
            }
        } catch (Exception exc) {
            LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
        }
    }

    /// <summary>
    /// Runs the repair on schueler_fahrstunden.ende and on the zeit column of
    /// schueler_&lt;base&gt;beurteilung_lernstand for each of the five base names. Each call
    /// catches its own errors, so a failure in one table does not stop the others.
    /// </summary>
    public static void CorrectionDateTimeErrorAllAffectedTables() {
        var dateTimeErrorTables = new List<string>();
        dateTimeErrorTables.Add("fahraufgabe");
        dateTimeErrorTables.Add("basisausbildungaufgabe");
        dateTimeErrorTables.Add("ausbildungsfahrt");
        dateTimeErrorTables.Add("pruefungsvorbereitung");
        dateTimeErrorTables.Add("testfahrtgetriebe");

        CorrectionDateTimeErrorForSpercificTableAndColumn("schueler_fahrstunden", "ende");
        foreach (var tableBase in dateTimeErrorTables) {
            CorrectionDateTimeErrorForSpercificTableAndColumn("schueler_" + tableBase + "beurteilung_lernstand",
                                                              "zeit");
        }
    }

    /// <summary>
    /// Rewrites every row's column from a form whose time part uses dashes into "yyyy-MM-dd
    /// HH:mm:ss". In SQLite, SUBSTR(x, 0, 11) returns the first ten characters (the date) and
    /// SUBSTR(x, 11, 9) returns the space and the eight time characters, whose dashes become
    /// colons. Example: "YYYY-MM-DD hh-mm-ss" becomes "YYYY-MM-DD hh:mm:ss". A value already in the
    /// target form passes through unchanged, and anything after the nineteenth character is
    /// dropped.
    /// </summary>
    public static void CorrectionDateTimeErrorForSpercificTableAndColumn(string table, string column) {
        var errorPairs = new List<Tuple<string, string>>();
        DbCommand command = null;
        DbDataReader reader = null;
        try {
            command = DatabaseServices.GetDbConnection().CreateCommand();
            reader = null;
            command.CommandText =
                "select id, SUBSTR(" + column + ", 0, 11) || REPLACE(SUBSTR(" + column + ", 11, 9), '-', ':') AS " +
                column + "2 from " + table;
            reader = command.ExecuteReader();
            while (reader.Read()) {
                // All rows are read before any update. A value that Convert.ToDateTime cannot
                // convert, including a NULL column read as DBNull, throws into the catch block
                // before the update loop, so then no row of the table is changed.
                var fixedTime = Convert.ToDateTime(reader[1]).ToString("yyyy-MM-dd HH:mm:ss");
                errorPairs.Add(new Tuple<string, string>(reader[0].ToString(), fixedTime));
            }
            reader.Close();
            // Updates run one by one without a transaction; a failure logs and stops the remaining
            // rows, and the rows already updated keep their new value.
            var updateCommand = DatabaseServices.GetDbConnection().CreateCommand();
            foreach (var errorPair in errorPairs) {
                updateCommand.CommandText = "UPDATE " + table + " SET " + column + " = '" + errorPair.Item2 + "' WHERE id = " + errorPair.Item1 + ";";
                updateCommand.ExecuteNonQuery();
            }
        } catch (Exception exc) {
            LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
            if (reader != null) {
                reader.Close();
            }
        }
    }

    /// <summary>
    /// Reads a whole table into one dictionary per row, keyed by the lower-cased column name, with
    /// every value already written as an SQL literal for WriteTableDataFromCollection. NULL becomes
    /// the bare text null, while all other values, numbers included, are quoted: 42 becomes '42',
    /// and it's becomes 'it''s' because single quotes are doubled. Callers that need a number strip
    /// the quotes first.
    /// </summary>
    public static IList<IDictionary<string, string>> ReadTableDataToCollection(string tableName) {
        var command = DatabaseServices.GetDbConnection().CreateCommand();
        DbDataReader reader = null;
        IList<IDictionary<string, string>> tableCollection = new List<IDictionary<string, string>>();
        command.CommandText = "select * from " + tableName;
        reader = command.ExecuteReader();
        while (reader.Read()) {
            IDictionary<string, string> singleElement = new Dictionary<string, string>();
            for (int i = 0; i < reader.FieldCount; i++) {
                string key = reader.GetName(i).ToLower();
                string value;
                if (reader[i] == DBNull.Value) {
                    value = "null";
                } else {
                    // The data type name is compared case-sensitively with "date" and "timestamp";
                    // only those two are reformatted, and every other name takes the default
                    // quoting.
                    string dataType = reader.GetDataTypeName(i);
                    switch (dataType) {
                    case "date":
                        value = "'" + Convert.ToDateTime(reader[i]).ToString("yyyy-MM-dd") + "'";
                        break;
                    case "timestamp":
                        value = "'" + Convert.ToDateTime(reader[i]).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        break;
                    default:
                        value = "'" + Convert.ToString(reader[i]).Replace("'", "''") + "'";
                        break;
                    }
                }
                singleElement[key] = value;
            }
            tableCollection.Add(singleElement);
        }
        reader.Close();
        return tableCollection;
    }

    /// <summary>
    /// Builds one insert per row from the dictionary's keys and values. A Dictionary enumerates
    /// Keys and Values in the same order, so each column lines up with its value. Values go into
    /// the statement as they are, so they must already be SQL literals, such as those from
    /// ReadTableDataToCollection, or plain numbers. An empty collection runs nothing.
    /// </summary>
    public static void WriteTableDataFromCollection(DbCommand writeCommand, string tableName, IList<IDictionary<string, string>> tableCollection) {
        foreach (var element in tableCollection) {
            writeCommand.CommandText = "insert into " + tableName + "(" + string.Join(",", element.Keys) + ") values(" + string.Join(",", element.Values) + ")";
            writeCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// True for the tables whose ids ReInitDatabaseCandidateData remaps through conversion lists
    /// because other rows refer to them: schueler, schueler_fahrstunden and any
    /// schueler_..._lernstand table. Example: "schueler_fahraufgabebeurteilung_lernstand" gives
    /// true, "schueler_bemerkung" gives false.
    /// </summary>
    public static bool TablesWhereIdUsedAsReference(string table) {
        return table.Equals("schueler") || table.Equals("schueler_fahrstunden") || (table.StartsWith("schueler_") && table.EndsWith("_lernstand"));
    }


    /// <summary>
    /// Renumbers the ids of the schueler data from 1 upward and rewrites all of it. It first builds
    /// old-to-new id lists for schueler, schueler_fahrstunden and each lernstand table, then reads
    /// the affected tables into memory. Next it remaps schueler_id, fahrstunde_id and lernstand_id,
    /// drops rows whose lesson or lernstand reference is null or unknown, and numbers the ids of
    /// the remaining tables 1..n. Finally it deletes and reinserts every table in one transaction,
    /// rolled back on any write failure.
    /// </summary>
    public static void ReInitDatabaseCandidateData() {
        IList<string> evaluationTables = new List<string> { "basisausbildungaufgabe", "fahraufgabe", "ausbildungsfahrt", "pruefungsvorbereitung", "testfahrtgetriebe" };
        // Each counter holds the next new id and starts at 1; every evaluation table gets its own
        // counter in increment, keyed "<base>beurteilung".
        var candidates = 1;
        var lessons = 1;
        var evaluation = 1;
        var firstRowId = 1;
        IDictionary<string, int> increment = new Dictionary<string, int>();
        foreach (var key in evaluationTables) {
            increment.Add(key + "beurteilung", evaluation);
        }
        IList<Tuple<int, int>> idConversionSchueler = new List<Tuple<int, int>>();
        IList<Tuple<int, int>> idConversionLesson = new List<Tuple<int, int>>();
        IDictionary<string, IList<Tuple<int, int>>> idConversionMultiIdObjects = new Dictionary<string, IList<Tuple<int, int>>>();
        IDictionary<int, string> idConversionEducationType = new Dictionary<int, string>();
        var command = GetDbConnection().CreateCommand();
        DbDataReader reader = null;
        command.CommandText = "select id from schueler";
        reader = command.ExecuteReader();
        while (reader.Read()) {
            // New ids follow the order the query returns rows in: old ids 3, 7 and 9 become the
            // pairs (3, 1), (7, 2) and (9, 3).
            idConversionSchueler.Add(new Tuple<int, int>(Convert.ToInt32(reader["id"].ToString()), candidates));
            candidates++;
        }
        reader.Close();
        command.CommandText = "select id from schueler_fahrstunden";
        reader = command.ExecuteReader();
        while (reader.Read()) {
            idConversionLesson.Add(new Tuple<int, int>(Convert.ToInt32(reader["id"].ToString()), lessons));
            lessons++;
        }
        reader.Close();
        foreach (var key in evaluationTables) {
            command.CommandText = "select id from schueler_" + key + "beurteilung_lernstand";
            reader = command.ExecuteReader();
            idConversionMultiIdObjects.Add(key + "beurteilung", new List<Tuple<int, int>>());
            while (reader.Read()) {
                idConversionMultiIdObjects[key + "beurteilung"].Add(new Tuple<int, int>(Convert.ToInt32(reader["id"].ToString()), increment[key + "beurteilung"]));
                increment[key + "beurteilung"]++;
            }
            reader.Close();
        }
        // schueler_eigeneelemente and their primary key
        command.CommandText = "select a.id AS [id], b.art AS [educationtype] from schueler_eigeneelemente a left join eigeneelemente b on a.element_id = b.id";
        // Maps each schueler_eigeneelemente id to the art of its eigeneelemente row with "_fehler"
        // removed, so "fahraufgabe_fehler" gives "fahraufgabe" and can be matched against the base
        // names below. Without a matching element the left join gives NULL, which Convert.ToString
        // turns into an empty string.
        reader = command.ExecuteReader();
        while (reader.Read()) {
            var id = Convert.ToInt32(reader["id"].ToString());
            var educationType = Convert.ToString(reader["educationtype"]);
            idConversionEducationType[id] = educationType.Replace("_fehler", string.Empty);
        }
        reader.Close();

        var schuelerTable = ReadTableDataToCollection("schueler");
        IDictionary<string, IList<IDictionary<string, string>>> fakeIdDependentCollectionMap = new Dictionary<string, IList<IDictionary<string, string>>>();
        // Besides the schueler_ tables this list includes bemerkungen. The schueler table is not
        // in it, since "schueler" does not start with "schueler_"; that table is read and written
        // separately.
        var unconvertedIdTableList = GetTables().Where(x => x.StartsWith("schueler_") || x.Equals("bemerkungen")).ToList();
        foreach (var table in unconvertedIdTableList) {
            fakeIdDependentCollectionMap[table] = ReadTableDataToCollection(table);
        }
        IList<IDictionary<string, string>> newFakeSchuelerCollection = new List<IDictionary<string, string>>();
        foreach (var element in schuelerTable) {
            if (element.ContainsKey("id")) {
                // The id comes back quoted, as "'3'", so the quotes are removed before parsing;
                // the new id is stored unquoted, as "1", which SQLite reads as a number when the
                // row is reinserted.
                var intIdOld = Convert.ToInt32(element["id"].Replace("'", string.Empty));
                try {
                    int intIdNew = idConversionSchueler.First(i => i.Item1 == intIdOld).Item2;
                    element["id"] = intIdNew.ToString();
                    newFakeSchuelerCollection.Add(element);
                } catch (Exception exc) {
                    LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                }
            }
        }
        IDictionary<string, IList<IDictionary<string, string>>> newFakeCollectionMap = new Dictionary<string, IList<IDictionary<string, string>>>();
        foreach (var table in fakeIdDependentCollectionMap) {
            IList<IDictionary<string, string>> newFakeTableCollection = new List<IDictionary<string, string>>();
            foreach (var element in table.Value) {
                // Only rows whose schueler_id maps to a known schueler are kept. Rows of a table
                // without a schueler_id column are not carried over, so that table is empty after
                // the rewrite. A schueler_id with no schueler behind it is logged, and its row is
                // dropped.
                if (element.ContainsKey("schueler_id")) {
                    var intIdOld = Convert.ToInt32(element["schueler_id"].Replace("'", string.Empty));
                    try {
                        int intIdNew = idConversionSchueler.First(i => i.Item1 == intIdOld).Item2;
                        element["schueler_id"] = intIdNew.ToString();
                        newFakeTableCollection.Add(element);
                    } catch (Exception exc) {
                        LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                    }
                }
            }
            newFakeCollectionMap.Add(table.Key, newFakeTableCollection);
        }

        // fahrstunden
        var specialCasePrimaryTables = new List<string>();
        // Only the first row is checked, as all rows of one table share the same columns; an empty
        // table needs no remapping.
        foreach (var table in newFakeCollectionMap) {
            if (table.Value.Count > 0) {
                var firstElement = table.Value.First();
                if (firstElement.ContainsKey("fahrstunde_id")) {
                    specialCasePrimaryTables.Add(table.Key);
                }
            }
        }
        // The lesson table's own ids are renumbered here. Rows elsewhere find their new
        // fahrstunde_id through idConversionLesson, not through these rows, so the two steps do
        // not depend on each other's order.
        var specialCaseSecondaryTableCollection = newFakeCollectionMap.First(k => k.Key == "schueler_fahrstunden").Value;
        foreach (var element in specialCaseSecondaryTableCollection) {
            if (element.ContainsKey("id")) {
                var intIdOld = Convert.ToInt32(element["id"].Replace("'", string.Empty));
                try {
                    int intIdNew = idConversionLesson.First(i => i.Item1 == intIdOld).Item2;
                    element["id"] = intIdNew.ToString();
                } catch (Exception exc) {
                    LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                }
            }
        }
        foreach (var table in newFakeCollectionMap) {
            if (specialCasePrimaryTables.Contains(table.Key)) {
                // Rows to drop are collected first and removed after the loop, since removing from
                // the list while enumerating it would throw. They are matched by their old id
                // value, which the sequential renumbering further down has not yet replaced.
                var deleteCollection = new List<string>();
                foreach (var element in table.Value) {
                    try {
                        if (element.ContainsKey("fahrstunde_id")) {
                            if (element["fahrstunde_id"] == "null") {
                                deleteCollection.Add(element["id"]);
                                continue;
                            }
                            var intIdOld = Convert.ToInt32(element["fahrstunde_id"].Replace("'", string.Empty));
                            try {
                                var newIdPair = idConversionLesson.FirstOrDefault(i => i.Item1 == intIdOld);
                                if (newIdPair == null) {
                                    deleteCollection.Add(element["id"]);
                                    continue;
                                }
                                element["fahrstunde_id"] = newIdPair.Item2.ToString();
                            } catch (Exception exc) {
                                LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                            }
                        }
                    } catch (Exception exc) {
                        LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                    }
                }
                foreach (var key in deleteCollection) {
                    try {
                        var deleteObject = table.Value.First(r => r["id"] == key);
                        table.Value.Remove(deleteObject);
                    } catch (Exception) {
                    }
                }
            }
        }

        // schueler_abschlussmarkierungen
        foreach (var candidateTablePrefix in evaluationTables) {
            // For each base name, finds the tables whose first row has a lernstand_id column and
            // whose name contains "schueler_<base>". Their lernstand_id is remapped through that
            // base's list, and rows with a null or unknown lernstand_id are dropped, as with the
            // lesson rows above.
            var dismissalCandidateTables = new List<string>();
            foreach (var table in newFakeCollectionMap) {
                // find tables with candidateTablePrefix
                if (table.Value.Count > 0) {
                    var firstElement = table.Value.First();
                    if (firstElement.ContainsKey("lernstand_id")
                        && table.Key.Contains("schueler_" + candidateTablePrefix)) {
                        dismissalCandidateTables.Add(table.Key);
                    }
                }
            }
            var specialCaseIdTableCollection = newFakeCollectionMap.First(k => k.Key == ("schueler_" + candidateTablePrefix + "beurteilung_lernstand")).Value;
            foreach (var element in specialCaseIdTableCollection) {
                if (element.ContainsKey("id")) {
                    var intIdOld = Convert.ToInt32(element["id"].Replace("'", string.Empty));
                    try {
                        int intIdNew = idConversionMultiIdObjects[candidateTablePrefix + "beurteilung"].First(i => i.Item1 == intIdOld).Item2;
                        element["id"] = intIdNew.ToString();
                    } catch (Exception exc) {
                        LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                    }
                }
            }
            foreach (var table in newFakeCollectionMap) {
                // find tables with candidateTablePrefix
                if (dismissalCandidateTables.Contains(table.Key)) {
                    var deleteCollection = new List<string>();
                    foreach (var element in table.Value) {
                        if (element.ContainsKey("lernstand_id")) {
                            if (element["lernstand_id"] == "null") {
                                deleteCollection.Add(element["id"]);
                                continue;
                            }
                            var intIdOld = Convert.ToInt32(element["lernstand_id"].Replace("'", string.Empty));
                            try {
                                var newIdPair = idConversionMultiIdObjects[candidateTablePrefix + "beurteilung"].FirstOrDefault(i => i.Item1 == intIdOld);
                                if (newIdPair == null) {
                                    deleteCollection.Add(element["id"]);
                                    continue;
                                }
                                element["lernstand_id"] = newIdPair.Item2.ToString();
                            } catch (Exception exc) {
                                LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                            }
                        }
                    }
                    foreach (var key in deleteCollection) {
                        try {
                            var deleteObject = table.Value.First(r => r["id"] == key);
                            table.Value.Remove(deleteObject);
                        } catch (Exception) {
                        }
                    }
                }
            }
            // schueler_eigeneelemente
            if (newFakeCollectionMap.ContainsKey("schueler_eigeneelemente")) {
                // A schueler_eigeneelemente row is remapped only in the pass whose base name
                // equals the row's element type, so each row changes at most once. Unlike the
                // tables above, rows with a null lernstand_id stay. The lookup uses the old id,
                // which is why the sequential renumbering below has to come after this loop.
                foreach (var element in newFakeCollectionMap["schueler_eigeneelemente"]) {
                    if (element.ContainsKey("id")) {
                        var currentCandidateOwnId = Convert.ToInt32(element["id"].Replace("'", string.Empty));
                        var educationType = idConversionEducationType.First(o => o.Key == currentCandidateOwnId).Value;
                        if (educationType.Equals(candidateTablePrefix)) {
                            if (element.ContainsKey("lernstand_id") && !element["lernstand_id"].Equals("null")) {
                                var intIdOld = Convert.ToInt32(element["lernstand_id"].Replace("'", string.Empty));
                                try {
                                    int intIdNew = idConversionMultiIdObjects[candidateTablePrefix + "beurteilung"].First(i => i.Item1 == intIdOld).Item2;
                                    element["lernstand_id"] = intIdNew.ToString();
                                } catch (Exception exc) {
                                    LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
                                }
                            }
                        }
                    }
                }
            }
        }

        // all other tables with field id
        var primaryKeyTables = newFakeCollectionMap.Where(k => !TablesWhereIdUsedAsReference(k.Key)).Select(k => k.Key).ToList();
        // Every table not remapped through a conversion list gets ids 1, 2, 3 and so on in list
        // order, so a table of three rows gets 1, 2 and 3. The counter also advances for a row
        // without an id key.
        foreach (var table in primaryKeyTables) {
            var tableCollection = newFakeCollectionMap.First(k => k.Key.Equals(table)).Value;
            var id = firstRowId;
            foreach (var element in tableCollection) {
                if (element.ContainsKey("id")) {
                    element["id"] = id.ToString();
                }
                id++;
            }
        }
        // All deletes and inserts share one transaction, so a failure in any table is logged and
        // rolled back, leaving the stored data as it was before the method ran.
        var connection = GetDbConnection();
        var writeCommand = connection.CreateCommand();
        var trans = connection.BeginTransaction();
        writeCommand.Transaction = trans;
        try {
            // delete every element before fill in new data
            writeCommand.CommandText = "delete from schueler";
            // schueler is written first; then every table from the map is emptied and filled from
            // its remapped rows.
            writeCommand.ExecuteNonQuery();
            WriteTableDataFromCollection(writeCommand, "schueler", newFakeSchuelerCollection);

            foreach (var table in newFakeCollectionMap) {
                writeCommand.CommandText = "delete from " + table.Key;
                writeCommand.ExecuteNonQuery();
                WriteTableDataFromCollection(writeCommand, table.Key, table.Value);
            }

            trans.Commit();
        } catch (Exception exc) {
            LoggingServices.Log(exc.Message + "\n" + exc.StackTrace);
            trans.Rollback();
        } finally {
            trans.Dispose();
        }
    }
    #endregion public functions
}
}
