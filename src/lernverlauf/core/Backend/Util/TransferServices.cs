/*
 * Moves local data to other places. GetDatabaseFiles picks the SQLite file paths to send.
 * TransferDataDatabaseServiceUpload and TransferData close the database connection, copy each file
 * to a temp file, and post it with basic auth as multipart form data, waiting on each response.
 * TransferCandidate loads one candidate, renames it and derives a new identifier, attaches its
 * interface data as JSON, and posts it to another instance's import path. GetMD5Hash supplies that
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using System.Net.Http;
using System.IO;
using protokoll.backend.Backend.Util;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Linq;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;

namespace lernverlauf.core.Backend.Util
{
    public class TransferServices
    {
        /// <summary>
        /// get database file(s)
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        public static List<String> GetDatabaseFiles(int option = 0)
        {
            List<String> files = new List<string>();

            // Any positive option lists every file whose path contains ".s3db" in the database
            // folder. Example: db.path "/data/x/lernverlauf.s3db" gives folder "/data/x/", and
            // "a.s3db" and "lernverlauf.s3db-journal" there both match.
            if (option > 0)
            {
                // Archiv DB
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("db.path")))
                {
                    // Replace removes each occurrence of the file name, leaving the directory part
                    // of the configured path.
                    folder = ConfigurationServices.GetConfigSetting("db.path").Replace("lernverlauf.s3db", "");
                }
                var allFiles = System.IO.Directory.GetFiles(folder);
                foreach (string filePath in allFiles)
                {
                    if (filePath.Contains(".s3db"))
                    {
                        files.Add(filePath);
                    }
                }
            }
            else
            {
                //default
                var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "lernverlauf.s3db");
                // Default case: a single path, either db.path as given or lernverlauf.s3db in the
                // Personal folder; whether the file exists is not checked.
                if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("db.path")))
                {
                    folder = ConfigurationServices.GetConfigSetting("db.path");
                }
                files.Add(folder);
            }

            return files;
        }

        /// <summary>
        /// Upload database file and logfile to service
        /// </summary>
        /// <returns></returns>
        public static bool TransferDataDatabaseServiceUpload(int option = 0)
        {
            // Stays true only if every file got an "ok" response, so an empty file list also
            // returns true.
            bool success = true;

            try
            {
                var files = GetDatabaseFiles(option);

                // Setup Client Webservice
                var client = new HttpClient();

                // (UN)Common Basic Auth
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(new System.Text.UTF8Encoding().GetBytes(ConfigurationServices.GetConfigSetting("interface.uploaduser") + ":" + ConfigurationServices.GetConfigSetting("interface.uploadpassword"))));

                // quick stop for database
                DatabaseServices.CloseConnection();

                // The connection was closed just before this loop so the files can be copied, and
                // it is not reopened here.
                foreach (var file in files)
                {
                    // get file
                    string fileName = System.IO.Path.GetFileName(file);
                    // GetTempFileName already creates an empty file, so the copy has to overwrite
                    // it; the upload then reads the copy instead of the database file.
                    string tempFile = Path.GetTempFileName();
                    System.IO.File.Copy(file, tempFile, true);

                    // Create Content Multipart
                    var bytes = System.IO.File.ReadAllBytes(tempFile);
                    // The "log" part is always sent as an empty file named log.txt.
                    var bytesLogfile = System.Text.Encoding.UTF8.GetBytes("");
                    MultipartFormDataContent form = new MultipartFormDataContent();
                    form.Add(new ByteArrayContent(bytes, 0, bytes.Count()), "datenbank", fileName);
                    form.Add(new ByteArrayContent(bytesLogfile, 0, bytesLogfile.Count()), "log", "log.txt");
                    form.Add(new StringContent(Environment.MachineName), "computer");
                    // The credentials go both in the Basic auth header and as the form fields
                    // "user" and "pass".
                    form.Add(new StringContent(ConfigurationServices.GetConfigSetting("interface.uploaduser")), "user");
                    form.Add(new StringContent(ConfigurationServices.GetConfigSetting("interface.uploadpassword")), "pass");

                    // Send Data to WS1
                    var uploadResponse = client.PostAsync(new Uri(string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("interface.uploadurl")) ? "https://upload.example/obvovik/upload.php" : ConfigurationServices.GetConfigSetting("interface.uploadurl")), form).Result;

                    // Delete Temp
                    System.IO.File.Delete(tempFile);

                    // Show message
                    string response = uploadResponse.Content.ReadAsStringAsync().Result;
                    // The body must be exactly "ok"; any other text marks the upload as failed,
                    // but the remaining files are still sent.
                    if (response.Equals("ok"))
                    {
                        LoggingServices.Log("Service Upload: Daten hochgeladen " + fileName);
                    }
                    else
                    {
                        LoggingServices.Log("Service Upload: Fehler beim Datenupload " + fileName);
                        success = false;
                    }

                }
                return success;
            }
            catch (Exception e)
            {
                LoggingServices.Log(e.Message);
                // An exception stops the remaining files and gives false, even if earlier files
                // were uploaded.
                return false;
            }
        }

        /// <summary>
        /// Old stuff
        /// </summary>
        /// <returns></returns>
        public static bool TransferData()
        {
            // Same upload as above for the single default database file, sent under the fixed name
            // lernverlauf.s3db.
            try
            {
                // Setup Client Webservice
                var client = new HttpClient();

                // (UN)Common Basic Auth
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(new System.Text.UTF8Encoding().GetBytes(ConfigurationServices.GetConfigSetting("interface.uploaduser") + ":" + ConfigurationServices.GetConfigSetting("interface.uploadpassword"))));

                // Get File Location
                var file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "lernverlauf.s3db");
                // check for saved path
                if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("db.path")))
                {
                    file = ConfigurationServices.GetConfigSetting("db.path");
                }
                string tempFile = Path.GetTempFileName();
                // This file is only deleted after an "ok" response, and only if it exists.
                string logFile = @"c:\temp\pfep_log.txt";

                // Create temp file to change access
                DatabaseServices.CloseConnection();
                System.IO.File.Copy(file, tempFile, true);

                // Create Content Multipart
                var bytes = System.IO.File.ReadAllBytes(tempFile);
                var bytesLogfile = System.Text.Encoding.UTF8.GetBytes("");
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new ByteArrayContent(bytes, 0, bytes.Count()), "datenbank", "lernverlauf.s3db");
                form.Add(new ByteArrayContent(bytesLogfile, 0, bytesLogfile.Count()), "log", "log.txt");
                form.Add(new StringContent(Environment.MachineName), "computer");
                form.Add(new StringContent(ConfigurationServices.GetConfigSetting("interface.uploaduser")), "user");
                form.Add(new StringContent(ConfigurationServices.GetConfigSetting("interface.uploadpassword")), "pass");


                // Send Data to WS1
                var uploadResponse = client.PostAsync(new Uri(string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("interface.uploadurl")) ? "https://upload.example/obvovik/upload.php" : ConfigurationServices.GetConfigSetting("interface.uploadurl")), form).Result;

                // Delete Temp
                System.IO.File.Delete(tempFile);

                // Show message
                string response = uploadResponse.Content.ReadAsStringAsync().Result;
                // "exist" and any other answer both give false without a log entry.
                switch (response)
                {
                    case "ok":
                        {
                            if (System.IO.File.Exists(logFile))
                            {
                                System.IO.File.Delete(logFile);
                            }
                            LoggingServices.Log("Daten hochgeladen");
                            return true;
                        }

                    case "exist":
                    default:
                        {
                            return false;
                        }
                }
            }
            catch (Exception e)
            {
                LoggingServices.Log(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Transfer single candidate data via (hard coded) tcp webservice
        /// </summary>
        /// <param name="candidateId"></param>
        /// <param name="targetIpWithPort"></param>
        /// <returns></returns>
        public static bool TransferCandidate(int candidateId, string targetIpWithPort)
        {
            LoggingServices.Log("starting transfer");

            // First throws if no candidate has this id; nothing here catches it, so the exception
            // reaches the caller.
            var candidate = CandidateDataLoadDbServices.LoadCandidateList(true).Where(x => x.Id == candidateId).First();

            // generate demo data
            candidate.SurName += " Demo";
            // The hash is taken after " Demo" was appended, so it differs from the hash of the
            // unchanged name.
            candidate.Identifier = GetMD5Hash(candidate.PreName + candidate.SurName + candidate.Birthday.ToString());

            // load all transfer data
            candidate.SerializedData = InterfaceDbServices.GetCandidateDataAsJson(candidateId);

            LoggingServices.Log("transfer candidate " + candidate.PreName + " " + candidate.SurName + " to " + targetIpWithPort);

            var webClient = new HttpClient();
            // Plain HTTP to the given "ip:port" string.
            var transferRequest = new HttpRequestMessage(HttpMethod.Post, "http://" + targetIpWithPort + "/request/service/import");

            //setting content and type
            transferRequest.Content = new StringContent(JsonConvert.SerializeObject(new List<Candidate> { candidate }), Encoding.UTF8, "text/plain");

            // Blocks until the peer answers; a non-success status gives false, while a network
            // failure throws to the caller.
            var result = webClient.SendAsync(transferRequest).Result;

            LoggingServices.Log("transfer completed - " + result.StatusCode.ToString() + " - " + result.Content.ReadAsStringAsync().Result);

            return result.IsSuccessStatusCode;
        }

        /// <summary>
        /// Calculate MD5 Hash from string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetMD5Hash(string value)
        {
            // Null or empty input gives an empty string without hashing.
            if (null == value || value.Length == 0)
            {
                return string.Empty;
            }
            MD5 md5 = new MD5CryptoServiceProvider();
            // The bytes that get hashed depend on Encoding.Default, so the same text can hash
            // differently on platforms with a different default encoding.
            byte[] valueBytes = Encoding.Default.GetBytes(value);
            byte[] hashBytes = md5.ComputeHash(valueBytes);

            // The 16 hash bytes become 47 characters: 32 uppercase hex digits with a hyphen
            // between each pair.
            return BitConverter.ToString(hashBytes);
        }
    }
}
