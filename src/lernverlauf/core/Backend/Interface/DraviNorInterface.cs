/*
 * Connects the app to a REST backend secured by OAuth. A request's "function" parameter selects
 * login, logout, the candidate list, candidate detail, an upload or a login check. Calls that read
 * remote data first refresh the local database from the server and then answer from the database,
 * not from the response. The shared OAuthCredentialAuthentification holds the bearer token that
 * every request sends. The "currentexaminer" setting is cleared on logout and read when candidates
 * are built or filtered. Uploads record a transfer state per candidate, and a five-second timer
 * resends every id that GetCandidateIdsToTransfer returns.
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
    class DraviNorInterface : IDataInterface
    {
        /// <summary>
        /// Created once in the constructor. IsLoggedIn loads its token lazily from the stored
        /// setting, so a token saved by an earlier login is picked up again.
        /// </summary>
        private OAuthCredentialAuthentification Authentification { get; set; }

        /// <summary>
        /// Kept in a property so the timer object stays referenced; a System.Threading.Timer with
        /// no reference can be garbage collected and stop firing.
        /// </summary>
        private Timer CheckTimer { get; set; }

        /// <summary>
        /// Read from configuration on every access, so a changed setting takes effect on the next
        /// request.
        /// </summary>
        private string BaseUrl => ConfigurationServices.GetConfigSetting("baseurl");
        /// <summary>
        /// Used for every deserialization here. The handler only logs, and only while a debugger is
        /// attached. It never sets ErrorContext.Handled, so Json.NET still throws to the caller.
        /// </summary>
        public JsonSerializerSettings SerializerSettings = new JsonSerializerSettings()
        {
            Error = (sender, args) =>
            {
                if (Debugger.IsAttached)
                    LoggingServices.Log(args.ErrorContext.Error.ToString(), LoggingServices.LogLevel.Error);
            }
        };
        public DraviNorInterface()
        {
            // The final false makes Authenticate send the credentials in the query string instead
            // of as form fields.
            Authentification = new OAuthCredentialAuthentification(
                ConfigurationServices.GetConfigSetting("clientid"),
                ConfigurationServices.GetConfigSetting("clientsecret"),
                ConfigurationServices.GetConfigSetting("tokenurl"),
                ConfigurationServices.GetConfigSetting("logouturl"),
                false
            );
        }

        /// <summary>
        /// Cases that break, and any unknown function, fall through to an empty JsonResponse whose
        /// Response is left unset.
        /// </summary>
        public JsonResponse CallInterfaceFunction(DecodedRequestData data)
        {
            switch (data.RequestParameter["function"])
            {
                case "login":
                    // The reply says only whether a token is now held. A failed Authenticate keeps
                    // any earlier token, so this can still report true.
                    Login(data.RequestParameter["user"], data.RequestParameter["pass"]);
                    return new JsonResponse()
                    {
                        Response = Authentification.IsLoggedIn
                    };
                case "logout":
                    Logout();
                    break;
                case "candidatelist":
                    // Refreshes the local table first; if that returns early or fails, the list
                    // comes from whatever the database already holds.
                    LoadCandidateData();
                    // An empty setting maps to 0, the same ExaminerId that LoadCandidateData gives
                    // to candidates not flagged as assigned.
                    var examinerId = !string.IsNullOrEmpty(
                        Database.PersistanceDbServices.LoadSetting("currentexaminer"))
                        ? Convert.ToInt32(Database.PersistanceDbServices.LoadSetting("currentexaminer"))
                        : 0;
                    var candidates = CandidateDataLoadDbServices.LoadCandidateList(true);
                    return new JsonResponse()
                    {
                        Response = data.RequestParameter.ContainsKey("assigned")
                            ? candidates.Where(x => x.ExaminerId == examinerId)
                            : candidates
                    };
                case "candidatedetail":
                    // The id is the local database id; LoadCandidateDetail maps it to the remote
                    // identifier before requesting.
                    LoadCandidateDetail(Convert.ToInt32(data.RequestParameter["id"]));
                    return new JsonResponse()
                    {
                        Response =
                            CandidateDataLoadDbServices.LoadCandidate(Convert.ToInt32(data.RequestParameter["id"]))
                    };
                case "sendcandidate":
                    // Closes the candidate's current session before its data is gathered for the
                    // upload.
                    CandidateDataSaveDbServices.CloseCurrentSession(Convert.ToInt32(data.RequestParameter["id"]), -1);
                    SendCandidateData(Convert.ToInt32(data.RequestParameter["id"]));
                    break;
                case "checklogin":
                    // Makes no server call; a token loaded from settings counts as logged in.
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
        /// The timer first fires after 5000 ms and then every 5000 ms on a thread-pool thread.
        /// Database reads and uploads are posted to the main thread, so the callback returns
        /// immediately, and ticks keep posting new rounds regardless of earlier ones.
        /// </summary>
        public void CheckDataUpload()
        {
            CheckTimer = new Timer((a) =>
            {
                if (!Authentification.IsLoggedIn)
                    return;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var ids = InterfaceDbServices.GetCandidateIdsToTransfer();
                    foreach (var id in ids)
                    {
                        SendCandidateData(id);
                    }
                });
            }, null, 5000, 5000);
        }

        public void InitInterface()
        {
        }

        /// <summary>
        /// GetInstructorData returns early only when no token is held, so it also runs after a
        /// failed login that kept an older token.
        /// </summary>
        public void Login(string userName, string password)
        {
            Authentification.Authenticate(userName, password);
            GetInstructorData();
        }

        public void Logout()
        {
            Authentification.Logout();
            // Cleared even when the server logout fails and the token is kept.
            Database.PersistanceDbServices.StoreSetting("currentexaminer", "");
        }

        /// <summary>
        /// Mirrors the server list locally: it builds Candidate objects, deletes synced local
        /// candidates whose identifier is no longer remote, then imports the list. Any exception is
        /// logged and swallowed, leaving the database as far as the steps got.
        /// </summary>
        public void LoadCandidateData()
        {
            try
            {
                if (!Authentification.IsLoggedIn)
                    return;

                var response =
                    InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler", "get",
                        new Dictionary<string, string>(),
                        Authentification.AuthentificationToken);
                var remoteCandidates =
                    JsonConvert.DeserializeObject<List<RestInterfaceCandidate>>(response.Body, SerializerSettings);
                var candidates = new List<Candidate>();
                // Read once before the loop. Every remote candidate flagged as assigned gets this
                // examiner id, and all others get 0.
                var currentExaminer = Convert.ToInt32(Database.PersistanceDbServices.LoadSetting("currentexaminer"));
                foreach (var remoteCandidate in remoteCandidates)
                {
                    // The remote id becomes the string Identifier used to match local rows. Class
                    // lists are joined with commas, e.g. [B, BE] gives "B,BE". Any IstZugeordnet
                    // value other than true yields 0.
                    candidates.Add(new Candidate()
                    {
                        Identifier = remoteCandidate.Id.ToString(),
                        Birthday = remoteCandidate.Geburtstag,
                        PreName = remoteCandidate.Vorname,
                        SurName = remoteCandidate.Name,
                        Classes = string.Join(",", remoteCandidate.Klassen),
                        ExaminerId = (remoteCandidate.IstZugeordnet == true ? currentExaminer : 0)
                    });
                }

                var syncedIdents = InterfaceDbServices.GetLocalSyncedCandidateIdents();
                var idsToDelete = new List<int>();
                foreach (var syncedIdent in syncedIdents)
                {
                    // Example: synced local idents "7" and "9" against remote ids 7 and 12 mark
                    // only "9" for deletion; 12 is left to ImportCandidates.
                    if (candidates.Count(x => x.Identifier == syncedIdent) == 0)
                    {
                        idsToDelete.Add(InterfaceDbServices.GetCandidateIdFromIdent(syncedIdent));
                    }
                }

                if (idsToDelete.Count > 0)
                {
                    // Called only when at least one synced candidate vanished from the server.
                    CandidateDataSaveDbServices.DeleteCandidates(idsToDelete);
                }

                var insertCount =
                    InterfaceDbServices.ImportCandidates(candidates);
                // The count from ImportCandidates is only logged, never checked.
                LoggingServices.Log("inserted " + insertCount + " elems from interface");
            }
            catch (Exception e)
            {
                LoggingServices.Log("error loading candidates from dravinor interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// Fetches one candidate by its remote identifier, merges the remote "data" assessment into
        /// the locally stored JSON, then sets transfer state 2.
        /// </summary>
        public void LoadCandidateDetail(int candidateId)
        {
            try
            {
                if (!Authentification.IsLoggedIn)
                    return;
                var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
                var response =
                    InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler/" + candidate.Identifier, "get",
                        new Dictionary<string, string>(),
                        Authentification.AuthentificationToken);
                var remoteCandidate =
                    JsonConvert.DeserializeObject<RestInterfaceCandidate>(response.Body, SerializerSettings);

                // Merges only when the learning status has an entry keyed "data", taking the first
                // such entry; the local JSON is passed as the first argument to
                // MergeCandidateData.
                if (remoteCandidate.Lernstand != null && remoteCandidate.Lernstand.Beurteilungen.Count(x=>x.Key == "data") > 0)
                {
                    Database.InterfaceDbServices.InsertCandidateTableDataJson(
                        candidateId,
                        InterfaceDataServices.MergeCandidateData(
                            Database.InterfaceDbServices.GetCandidateDataAsJson(candidateId),
                            remoteCandidate.Lernstand.Beurteilungen.First(x=>x.Key == "data").Value));
                }

                // Runs whether or not anything was merged, but not when the request, parsing or
                // merge throws.
                InterfaceDbServices.SetCandidateTransferState(candidateId, 2);
            }
            catch (Exception e)
            {
                LoggingServices.Log("error loading candidate detail from dravinor interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// Sets transfer state -1 before anything else and sets 1 only on HTTP 200. A missing
        /// token, a non-200 reply or an exception therefore leaves the candidate at -1.
        /// </summary>
        public void SendCandidateData(int candidateId)
        {
            try
            {
                InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
                var educationLevel = InterfaceDataServices.LoadEducationLevel(candidateId, candidate.ExaminationClassId);
                if (!Authentification.IsLoggedIn)
                    return;
                // Sent with the "putform" method; the whole education level is serialized to JSON
                // and placed in a single "lernstand" field.
                var response =
                    InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler/" + candidate.Identifier, "putform",
                        new Dictionary<string, string>()
                        {
                            {
                                "lernstand", JsonConvert.SerializeObject(educationLevel)
                            }
                        }, Authentification.AuthentificationToken);
                if (response.HttpCode == 200)
                {
                    InterfaceDbServices.SetCandidateTransferState(candidateId, 1);
                }
            }
            catch (Exception e)
            {
                LoggingServices.Log("error sending candidate from dravinor interface " + e.Message + "\n" + e.StackTrace,
                    LoggingServices.LogLevel.Error);
            }
        }

        /// <summary>
        /// Has no try/catch, so request, parsing and lookup errors reach Login's caller.
        /// </summary>
        public void GetInstructorData()
        {
            if (!Authentification.IsLoggedIn)
                return;
            var response =
                InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrlehrer", "get",
                    new Dictionary<string, string>(),
                    Authentification.AuthentificationToken);
            var instructors =
                JsonConvert.DeserializeObject<List<RestInterfaceInstructor>>(response.Body, SerializerSettings);
            // First throws InvalidOperationException when no returned instructor is flagged as the
            // logged-in one.
            var currentInstructor = instructors.First(x => x.isLoggedInDrivingInstructor);
            Database.InterfaceDbServices.StoreExaminer(
                new Examiner()
                {
                    Id = currentInstructor.Id,
                    SurName = currentInstructor.Name,
                    PreName = currentInstructor.Vorname
                });
        }

        public void Quit()
        { }
    }
}
