/*
 * Connects the app to a REST service through an OAuth sign-in, and CallInterfaceFunction routes
 * each incoming request by its "function" parameter to the methods below. Loading fetches the
 * learner list from /fahrschueler, deletes local learners that were synced before but are no
 * longer listed, and imports the rest. Loading one learner's detail merges the server's "data"
 * entry into the local learner JSON. Uploading sends a PUT with the learner's education level to
 * /lernstand and records the result in a transfer state per learner, which the timer from
 * CheckDataUpload polls. Each network method returns early while signed out and logs its
 * exceptions rather than throwing them.
 */
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using Newtonsoft.Json;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using protokoll.backend.Backend.Webservice.Response;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xamarin.Essentials;

namespace lernverlauf.core.Backend.Interface
{
    /// <summary>
    /// The default interface (profile "sylevex"): signs the instructor in through the browser
    /// (OpenID Connect), pulls learners and their assessments from the driving-school service and
    /// pushes learner progress back.
    /// </summary>
    class SylevexInterface : IDataInterface
    {
        /// <summary>
        /// Built once in the constructor. Every request below passes its AuthentificationToken and
        /// RefreshTokenHandler, and every method checks IsLoggedIn first.
        /// </summary>
        private OAuthAuthentification Authentification { get; set; }

        /// <summary>
        /// Kept in a property so the timer stays referenced and is not collected while it runs.
        /// </summary>
        private Timer CheckTimer { get; set; }

        /// <summary>
        /// Read from configuration on each access, so every request URL uses the current "baseurl"
        /// setting.
        /// </summary>
        private string BaseUrl => ConfigurationServices.GetConfigSetting("baseurl");

        /// <summary>
        /// Shared by every deserialization below. The handler only logs, and only with a debugger
        /// attached. Because it never sets Handled, Json.NET still throws the error, and the
        /// calling method's catch logs it.
        /// </summary>
        public JsonSerializerSettings SerializerSettings = new JsonSerializerSettings()
        {
            Error = (sender, args) =>
            {
                if (Debugger.IsAttached)
                    LoggingServices.Log(args.ErrorContext.Error.ToString(), LoggingServices.LogLevel.Error);
            }
        };

        public SylevexInterface()
        {
            // Client credentials, scope and login URL all come from configuration.
            Authentification = new OAuthAuthentification(
                ConfigurationServices.GetConfigSetting("clientid"),
                ConfigurationServices.GetConfigSetting("clientsecret"),
                ConfigurationServices.GetConfigSetting("scope"),
                ConfigurationServices.GetConfigSetting("loginurl"));
        }

        public JsonResponse CallInterfaceFunction(DecodedRequestData data)
        {
            // Cases that break instead of returning fall through to an empty JsonResponse at the
            // end.
            switch (data.RequestParameter["function"])
            {
                case "login":
                    // The sign-in runs in the browser, so the answer is given before it ends;
                    // "checklogin" tells when it has.
                    Login(data.RequestParameter["user"], data.RequestParameter["pass"]);
                    return new JsonResponse()
                    {
                        Response = Authentification.IsLoggedIn
                    };
                case "logout":
                    Logout();
                    break;
                // The server list is copied into the local store first, then the local list is
                // returned. While signed out, LoadCandidateData does nothing and the stored list
                // comes back unchanged.
                case "candidatelist":
                    LoadCandidateData();
                    // A missing or non-numeric setting gives 0, so "assigned" then keeps the
                    // learners whose ExaminerId is 0.
                    var examinerId = int.TryParse(PersistanceDbServices.LoadSetting("currentexaminer"), out var currentExaminer)
                        ? currentExaminer
                        : 0;
                    var candidates = CandidateDataLoadDbServices.LoadCandidateList(true);
                    // Only the presence of the "assigned" key matters, not its value. The Where is
                    // deferred and runs when the response is enumerated.
                    return new JsonResponse()
                    {
                        Response = data.RequestParameter.ContainsKey("assigned")
                            ? candidates.Where(x => x.ExaminerId == examinerId)
                            : candidates
                    };
                case "candidatedetail":
                    // The id must parse as an int; Convert.ToInt32 throws otherwise, and nothing
                    // here catches it. The local record is returned even when the merge was
                    // skipped or failed.
                    LoadCandidateDetail(Convert.ToInt32(data.RequestParameter["id"]));
                    return new JsonResponse()
                    {
                        Response = CandidateDataLoadDbServices.LoadCandidate(Convert.ToInt32(data.RequestParameter["id"]))
                    };
                case "sendcandidate":
                    // The open lesson is closed before the upload, so the data sent includes it.
                    CandidateDataSaveDbServices.CloseCurrentSession(Convert.ToInt32(data.RequestParameter["id"]), -1);
                    // Runs synchronously. The reply stays empty either way, and success shows only
                    // through the GUI message and the transfer state.
                    SendCandidateData(Convert.ToInt32(data.RequestParameter["id"]));
                    break;
                case "checklogin":
                    return new JsonResponse()
                    {
                        Response = Authentification.IsLoggedIn
                    };
                default:
                    break;
            }

            return new JsonResponse();
        }

        /// <summary>
        /// Each call builds a new timer and replaces the reference held in CheckTimer.
        /// </summary>
        public void CheckDataUpload()
        {
            // Every 5 seconds, starting after 5 seconds, pending learners are uploaded while
            // signed in; a learner whose lesson is still open waits until it has ended.
            CheckTimer = new Timer((a) =>
            {
                // Runs on a thread-pool thread, so a signed-out tick adds no work to the main
                // thread.
                if (!Authentification.IsLoggedIn)
                    return;

                // The ids and the uploads are handled on the main thread; the timer callback
                // queues this work and returns without waiting.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The ids are fetched again on every tick, so a learner left at -1 by a failed
                    // upload is tried again about every 5 seconds.
                    foreach (var id in InterfaceDbServices.GetCandidateIdsToTransfer())
                    {
                        if (!InterfaceDataServices.HasCandidateOpenedLocalSession(id))
                            SendCandidateData(id);
                    }
                });
            }, null, 5000, 5000);
        }

        /// <summary>
        /// The OAuth client is already built in the constructor, so nothing is set up here.
        /// </summary>
        public void InitInterface()
        {
        }

        /// <summary>
        /// Starts the browser sign-in; the user name and password are not used. Once a token has
        /// arrived, the signed-in instructor becomes the current examiner.
        /// </summary>
        public void Login(string userName, string password)
        {
            Authentification.Authenticate(userName, password, GetInstructorData);
        }

        /// <summary>
        /// Not part of IDataInterface; it is reached through the "logout" request.
        /// </summary>
        public void Logout()
        {
            Authentification.Logout();
        }

        /// <summary>
        /// If any step throws, the sync stops there: deletions already done stay done and nothing
        /// is imported.
        /// </summary>
        public void LoadCandidateData()
        {
            try
            {
                if (!Authentification.IsLoggedIn)
                    return;

                var response = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler", "get",
                    new Dictionary<string, string>(), Authentification.AuthentificationToken,
                    customClientHandler: Authentification.RefreshTokenHandler);
                // A body that cannot be read as a list throws through SerializerSettings and ends
                // in the catch below.
                var remoteCandidates = JsonConvert.DeserializeObject<List<RestInterfaceCandidate>>(response.Body, SerializerSettings);
                // Read once, so every learner marked as assigned gets the same examiner; it is 0
                // when the setting is missing or not a number.
                var currentExaminer = int.TryParse(PersistanceDbServices.LoadSetting("currentexaminer"), out var examinerId) ? examinerId : 0;
                var candidates = new List<Candidate>();
                foreach (var remoteCandidate in remoteCandidates)
                {
                    // The server Id becomes the local Identifier as a string. Klassen is joined
                    // with commas, for example ["B","BE"] gives "B,BE" and null gives "".
                    // ExaminerId is the current examiner only when IstZugeordnet is true,
                    // otherwise 0.
                    candidates.Add(new Candidate()
                    {
                        Identifier = remoteCandidate.Id.ToString(),
                        Birthday = remoteCandidate.Geburtstag,
                        PreName = remoteCandidate.Vorname,
                        SurName = remoteCandidate.Name,
                        Classes = string.Join(",", remoteCandidate.Klassen ?? new List<string>()),
                        ExaminerId = remoteCandidate.IstZugeordnet == true ? currentExaminer : 0
                    });
                }

                // Learners synced earlier that the server no longer lists are deleted locally, so
                // local data follows the server list.
                var missingCandidateIds = new List<int>();
                // Each synced identifier is looked up in the fresh list by its Identifier string.
                // For example, a stored "17" that the server no longer lists has its local id
                // collected.
                foreach (var syncedIdent in InterfaceDbServices.GetLocalSyncedCandidateIdents())
                {
                    if (candidates.Count(x => x.Identifier == syncedIdent) == 0)
                        missingCandidateIds.Add(InterfaceDbServices.GetCandidateIdFromIdent(syncedIdent));
                }

                // Skipped when nothing is missing, so DeleteCandidates is never called with an
                // empty list.
                if (missingCandidateIds.Count > 0)
                    CandidateDataSaveDbServices.DeleteCandidates(missingCandidateIds);

                // The count returned by ImportCandidates is only logged.
                var insertCount = InterfaceDbServices.ImportCandidates(candidates);
                LoggingServices.Log("inserted " + insertCount + " elems from interface");
            }
            catch (Exception e)
            {
                LoggingServices.Log("error loading candidates from sylevex interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// candidateId is the local id. LoadCandidate supplies the Identifier that addresses the
        /// learner on the server.
        /// </summary>
        public void LoadCandidateDetail(int candidateId)
        {
            try
            {
                if (!Authentification.IsLoggedIn)
                    return;
                var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
                var response = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler/" + candidate.Identifier, "get",
                    new Dictionary<string, string>(), Authentification.AuthentificationToken,
                    customClientHandler: Authentification.RefreshTokenHandler);
                var remoteCandidate = JsonConvert.DeserializeObject<RestInterfaceCandidate>(response.Body, SerializerSettings);

                // Only the Value of the first Beurteilungen entry with Key "data" is used. With no
                // Lernstand the whole chain gives null, and nothing is merged.
                var remoteData = remoteCandidate.Lernstand?.Beurteilungen.FirstOrDefault(x => x.Key == "data")?.Value;
                if (!string.IsNullOrEmpty(remoteData))
                {
                    // A lesson left open here is closed before the merge, at the start of a later
                    // lesson the server knows of, else now.
                    InterfaceDataServices.CheckAndClosePossiblyOpenedLocalSessionWhenNewerRemoteSessionsAreAvailable(candidateId, remoteData);
                    // The local JSON is read after the close above, so the merge starts from the
                    // data as that step left it. The merged text is written back with
                    // InsertCandidateTableDataJson.
                    InterfaceDbServices.InsertCandidateTableDataJson(candidateId,
                        InterfaceDataServices.MergeCandidateData(InterfaceDbServices.GetCandidateDataAsJson(candidateId), remoteData));
                }

                // Set after every pass that does not throw, whether or not server data was merged.
                // An exception earlier leaves the state as it was.
                InterfaceDbServices.SetCandidateTransferState(candidateId, 2);
            }
            catch (Exception e)
            {
                LoggingServices.Log("error loading candidate detail from sylevex interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// The outcome shows only in the transfer state and the GUI message, never as a return
        /// value or an exception.
        /// </summary>
        public void SendCandidateData(int candidateId)
        {
            try
            {
                // Marked -1 first, so a failure or a signed-out state leaves the learner pending for
                // the upload timer. Only a 200 reply moves it to 1.
                InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
                // Built before the sign-in check, so it is computed even when nothing is sent.
                var educationLevel = InterfaceDataServices.LoadEducationLevel(candidateId, candidate.ExaminationClassId);
                // A learner with an empty Identifier cannot be addressed on the server, so it
                // stays at -1 and the timer keeps picking it up.
                if (!Authentification.IsLoggedIn || string.IsNullOrEmpty(candidate.Identifier))
                    return;
                var response = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler/" + candidate.Identifier + "/lernstand", "put",
                    new Dictionary<string, string>() { { "body", JsonConvert.SerializeObject(educationLevel) } },
                    Authentification.AuthentificationToken, customClientHandler: Authentification.RefreshTokenHandler);
                // Any other code, or a null response, leaves the state at -1 with no GUI message,
                // so the timer tries again.
                if (response?.HttpCode == 200)
                {
                    InterfaceDbServices.SetCandidateTransferState(candidateId, 1);
                    // The message is the local id after a pipe, for example "uploaded|42" for id
                    // 42.
                    InterfaceServices.SendInterfaceMessageToGui("uploaded|" + candidateId);
                }
            }
            catch (Exception e)
            {
                LoggingServices.Log("error sending candidate from sylevex interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// Passed to Authenticate in Login as the callback, so it runs once a token has arrived.
        /// </summary>
        public void GetInstructorData()
        {
            try
            {
                if (!Authentification.IsLoggedIn)
                    return;
                var response = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrlehrer", "get",
                    new Dictionary<string, string>(), Authentification.AuthentificationToken,
                    customClientHandler: Authentification.RefreshTokenHandler);
                var instructors = JsonConvert.DeserializeObject<List<RestInterfaceInstructor>>(response.Body, SerializerSettings);
                // First throws when no instructor is flagged as signed in. The catch below logs
                // it, and no examiner is stored.
                var currentInstructor = instructors.First(x => x.isLoggedInDrivingInstructor);
                // Number is not set and keeps its default.
                InterfaceDbServices.StoreExaminer(new Examiner()
                {
                    Id = currentInstructor.Id,
                    SurName = currentInstructor.Name,
                    PreName = currentInstructor.Vorname
                });
            }
            catch (Exception e)
            {
                LoggingServices.Log("error loading instructor from sylevex interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// Delegates to WebserviceHost.Instance.SystemUtilities.Quit without signing out first.
        /// </summary>
        public void Quit()
        {
            WebserviceHost.Instance.SystemUtilities.Quit();
        }
    }
}
