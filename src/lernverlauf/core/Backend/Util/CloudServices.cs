using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Util;

namespace lernverlauf.core.Backend.Util
{
    /// <summary>
    /// Class to upload and download data before and after the examination
    /// </summary>
    class CloudServices
    {
        /// <summary>
        /// Timer to handle regulargy upload checks
        /// </summary>
        private static Timer CheckTimer { get; set; }

        /// <summary>
        /// Distributor identifier sent to the server
        /// </summary>
        public static string Distributor
        {
            get
            {
                return "arge";
            }
        }

        /// <summary>
        /// Upload exam data to the server
        /// </summary>
        /// <param name="candidateId">Id of the candidatye</param>
        public static bool UploadData(int candidateId)
        {
            try
            {
                string json = InterfaceDbServices.GetCandidateDataAsJson(candidateId);

                using HttpClient client = new HttpClient();
                // The same credentials (settings interface.clouduser and interface.cloudpassword) go
                // both in the Basic auth header and as the "user" and "pass" form fields.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(new System.Text.UTF8Encoding().GetBytes(ConfigurationServices.GetConfigSetting("interface.clouduser") + ":" + ConfigurationServices.GetConfigSetting("interface.cloudpassword"))));

                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent(Distributor), "distributor");
                form.Add(new StringContent(candidateId.ToString()), "id");
                form.Add(new StringContent(ConfigurationServices.GetConfigSetting("interface.clouduser")), "user");
                form.Add(new StringContent(ConfigurationServices.GetConfigSetting("interface.cloudpassword")), "pass");
                form.Add(new StringContent(json), "data");
                using HttpResponseMessage response = client.PostAsync(new Uri((string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("interface.cloudurl")) ? "https://cloud.example/obvovik/" : ConfigurationServices.GetConfigSetting("interface.cloudurl")) + "cloudupload.php"), form).Result;

                // Only a response body of exactly "ok" counts as success. Any other body,
                // including an error page, marks the candidate with transfer state -1.
                switch (response.Content.ReadAsStringAsync().Result)
                {
                    case "ok":
                        LoggingServices.Log("Daten hochgeladen");
                        InterfaceDbServices.SetCandidateTransferState(candidateId, 1);
                        return true;
                    default:
                        InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                        return false;
                }
            }
            catch (Exception ex)
            {
                // A database, network or HTTP exception only logs and returns false. The transfer
                // state is left unchanged, so the timer tries that candidate again.
                LoggingServices.Log(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Download candidate data from the server
        /// </summary>
        /// <param name="candidateId">Id of the candidate</param>
        /// <returns>The data as a JSON string</returns>
        public static string DownloadData(int candidateId)
        {
            try
            {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(new System.Text.UTF8Encoding().GetBytes(ConfigurationServices.GetConfigSetting("interface.clouduser") + ":" + ConfigurationServices.GetConfigSetting("interface.cloudpassword"))));

                string urlAuthAll = (string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("interface.cloudurl")) ? "https://cloud.example/obvovik/" : ConfigurationServices.GetConfigSetting("interface.cloudurl")) + "cloudsearch.php" + "?id=" + candidateId.ToString() + "&distributor=" + Distributor + "&user=" + Uri.EscapeDataString(ConfigurationServices.GetConfigSetting("interface.clouduser")) + "&pass=" + Uri.EscapeDataString(ConfigurationServices.GetConfigSetting("interface.cloudpassword"));
                HttpResponseMessage response = client.GetAsync(new Uri(urlAuthAll)).Result;
                string jsonResult = response.Content.ReadAsStringAsync().Result;

                // This parse only checks the text. Its result is thrown away and the raw string is
                // returned.
                try
                {
                    Newtonsoft.Json.JsonConvert.DeserializeObject(jsonResult);
                }
                catch (Exception)
                {
                    // A body that is not valid JSON becomes an empty string, while a request
                    // failure returns null, so callers can tell the two cases apart.
                    jsonResult = "";
                }

                return jsonResult;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Start regulary upload timer
        /// </summary>
        public static void StartUploadCheckTimer()
        {
            // After a 5 second delay, and then 5 seconds after each run has ended, each candidate
            // pending transfer is uploaded one after another on a thread pool thread, so runs never
            // overlap. Calling this again replaces the stored timer.
            CheckTimer = new Timer((object o) =>
            {
                List<int> candidates = InterfaceDbServices.GetCandidateIdsToTransfer();
                foreach (int candidateId in candidates)
                {
                    UploadData(candidateId);
                }
                CheckTimer.Change(5000, Timeout.Infinite);
            },
            null, 5000, Timeout.Infinite);
        }
    }
}
