/*
 * Connects the app to a REST service through OAuth, and otherwise to a WebSocket client on port
 * 8080 that receives plain text commands. InterfaceType decides most branches: it is restored in
 * the constructor from a stored setting and replaced by Login from the token. With "rest",
 * candidates are synced over HTTP; any other value sends commands to the socket in CurrentClient.
 * CallInterfaceFunction is the entry point for GUI requests. InitInterface resets transfer states
 * and starts the listener, and CheckDataUpload then polls every five seconds to upload pending
 * candidates.
 */
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using protokoll.backend.Backend.Webservice.Response;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;
using WebSocket = vtortola.WebSockets.WebSocket;

namespace lernverlauf.core.Backend.Interface
{
    class VelnovikInterface : IDataInterface
    {
        /// <summary>
        /// The accept loop sets this to each newly accepted connection, so only the latest client
        /// receives the login, logout, finished and exit messages. It is null until a client
        /// connects, which every writer checks first.
        /// </summary>
        WebSocket CurrentClient { get; set; }

        OAuthCredentialAuthentification Authentification { get; set; }

        /// <summary>
        /// Read from configuration on every access, so each request uses the current setting.
        /// </summary>
        string BaseUrl => ConfigurationServices.GetConfigSetting("baseurl");

        public string InterfaceType { get; set; }

        /// <summary>
        /// Maps property names to camelCase. The error callback only logs, and only when a debugger
        /// is attached. It does not mark the error handled, so Json.NET still rethrows it, and the
        /// surrounding catch blocks log it.
        /// </summary>
        public JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            Error = (sender, args) =>
            {
                if (Debugger.IsAttached)
                {
                    LoggingServices.Log(args.ErrorContext.Error.ToString(), LoggingServices.LogLevel.Error);
                }
            },
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Holds the polling timer; a System.Threading.Timer that nothing references can be
        /// collected and stop firing.
        /// </summary>
        Timer CheckTimer { get; set; }

        public VelnovikInterface()
        {
            try
            {
                // Credentials and endpoints come from configuration. Any failure here, or while
                // reading the stored type, is only logged.
                Authentification = new OAuthCredentialAuthentification(
                    ConfigurationServices.GetConfigSetting("clientid"),
                    ConfigurationServices.GetConfigSetting("clientsecret"),
                    ConfigurationServices.GetConfigSetting("tokenurl"),
                    ConfigurationServices.GetConfigSetting("logouturl"),
                    true);

                // Restores the mode chosen at the last login, so it survives a restart. "rest"
                // turns on useinterface; any other stored value, including the one cleared by
                // Logout, turns on hidedayreport.
                InterfaceType = PersistanceDbServices.LoadSetting("interfacetype");
                if (InterfaceType == "rest")
                {
                    ConfigurationServices.SetConfigSetting("useinterface", "true");
                }
                else
                {
                    ConfigurationServices.SetConfigSetting("hidedayreport", "true");
                }
            }
            catch(Exception ex)
            {
                LoggingServices.Log("error init velnovik interface " + ex.Message +" " + ex.StackTrace, LoggingServices.LogLevel.Error);
            }
        }

        public void Login(string userName, string password)
        {
            Authentification.Authenticate(userName, password);

            // Only a non-empty token counts as success; otherwise nothing is stored and the
            // previous InterfaceType stays.
            if (!string.IsNullOrEmpty(Authentification.AuthentificationToken))
            {
                var decodedToken = InterfaceServices.DecodeJwtToken(Authentification.AuthentificationToken);

                // The token's interface_type claim picks the mode. "rest" enables HTTP sync; any
                // other value selects phoenix mode and tells a connected socket client "login".
                switch (decodedToken.Payload["interface_type"])
                {
                    case "rest":
                        InterfaceType = "rest";
                        ConfigurationServices.SetConfigSetting("useinterface", "true");
                        break;

                    default:
                        InterfaceType = "phoenix";
                        ConfigurationServices.SetConfigSetting("hidedayreport", "true");

                        if (CurrentClient != null)
                        {
                            CurrentClient.WriteString("login");
                        }

                        break;
                }

                // Persisted so that the constructor restores this mode on the next start.
                PersistanceDbServices.StoreSetting("interfacetype", InterfaceType);
                
                // The examiner is built from the token's id, nachname and vorname claims; id goes
                // through Convert.ToInt32, so it must be numeric.
                InterfaceDbServices.StoreExaminer(new Examiner { Id = Convert.ToInt32(decodedToken.Payload["id"]), SurName = decodedToken.Payload["nachname"].ToString(), PreName = decodedToken.Payload["vorname"].ToString() });
            }
        }

        public void Logout()
        {
            // Ends the OAuth session first, then clears the stored examiner, type and token, so
            // the next start runs in non-rest mode. With InterfaceType null, later calls take the
            // non-rest branches.
            Authentification.Logout();

            PersistanceDbServices.StoreSetting("currentexaminer", "");
            PersistanceDbServices.StoreSetting("interfacetype", "");
            PersistanceDbServices.StoreSetting("oauthtoken", "");

            Authentification.AuthentificationToken = null;
            InterfaceType = null;


            if (CurrentClient != null)
            {
                CurrentClient.WriteString("logout");
            }
        }

        public JsonResponse CallInterfaceFunction(protokoll.backend.Backend.Webservice.DecodedRequestData data)
        {
            // The app reloads its config when it shows the start page, after this interface was
            // made, which drops the setting the constructor chose by the stored interface type.
            ConfigurationServices.SetConfigSetting(InterfaceType == "rest" ? "useinterface" : "hidedayreport", "true");
            // Dispatches on the function parameter. Unknown names, sendcandidate and logout all
            // end with an empty response.
            switch (data.RequestParameter["function"])
            {
                case "sendcandidate":
                    // In rest mode the current session is closed first, then SendCandidateData
                    // loads the candidate from the database and uploads it. In socket mode the
                    // client is only told "finished".
                    if (InterfaceType == "rest")
                    { 
                        CandidateDataSaveDbServices.CloseCurrentSession(Convert.ToInt32(data.RequestParameter["id"]));
                        SendCandidateData(Convert.ToInt32(data.RequestParameter["id"]));
                    }
                    else
                    {
                        if (CurrentClient != null)
                        {
                            CurrentClient.WriteString("finished");
                        }
                    }

                    break;

                case "login":
                    Login(data.RequestParameter["user"], data.RequestParameter["pass"]);

                    // Returns IsLoggedIn after the attempt; the token is not passed back.
                    return new JsonResponse { Response = Authentification.IsLoggedIn };

                case "logout":
                    Logout();
                    break;

                case "interfacetype":
                    return new JsonResponse { Response = InterfaceType };

                case "checklogin":
                    return new JsonResponse { Response = Authentification.IsLoggedIn };

                case "candidatelist":
                    // In rest mode the local list is synced with the server first. Either way the
                    // answer comes from the local database, so a failed sync, which is only
                    // logged, still returns the last stored list.
                    if (InterfaceType == "rest")
                    {
                        LoadCandidateData();
                    }

                    return new JsonResponse { Response = CandidateDataLoadDbServices.LoadCandidateList(true) };

                case "candidatedetail":
                    if (InterfaceType == "rest")
                    {
                        // Merges remote rating data into the local record before it is read back.
                        LoadCandidateDetail(Convert.ToInt32(data.RequestParameter["id"]));
                    }

                    return new JsonResponse { Response = CandidateDataLoadDbServices.LoadCandidate(Convert.ToInt32(data.RequestParameter["id"])) };

                case "createcandidate":
                    // Birthday is parsed with the current culture and sent as yyyy-MM-dd; a value
                    // read as 3 April 2005 goes out as 2005-04-03. An unparseable value throws
                    // here, outside CreateCandidate's catch.
                    return new JsonResponse { Response = CreateCandidate(data.RequestParameter["PreName"], data.RequestParameter["SurName"], DateTime.Parse(data.RequestParameter["Birthday"]).ToString("yyyy-MM-dd")) };
            }

            return new JsonResponse { };
        }

        public int CreateCandidate(string firstName, string lastName, string birthday)
        {
            // Returns -1 when logged out, when the request throws, or when the status is not 200.
            // On 200, the body decides between 1 and 0.
            if (!Authentification.IsLoggedIn)
            {
                return -1;
            }

            try
            {
                string url = BaseUrl + "/fahrschueler";

                // PUT to /fahrschueler. The JSON with name, vorname and geburtstag travels in the
                // form entry named body, together with the current token.
                var response = InterfaceServices.SendInterfaceRequest(url, "put", new Dictionary<string, string>() { { "body", JsonConvert.SerializeObject(new Dictionary<string, string> { { "name", lastName }, { "vorname", firstName }, { "geburtstag", birthday } }) } }, Authentification.AuthentificationToken);

                if (response.HttpCode == 200)
                {
                    // A text search, not a JSON parse: the result is 1 only if the body contains
                    // "status":true exactly, with no spaces. A null body makes the null-to-0
                    // comparison false and also gives 0.
                    return (response.Body?.IndexOf("\"status\":true") >= 0) ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                LoggingServices.Log("error creating candidate from velnovik interface " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Error);
            }

            return -1;
        }

        public void LoadCandidateData()
        {
            try
            {
                // Does nothing when logged out. Every failure, including a failed request or an
                // unparseable body, is logged and ends the sync.
                if (!Authentification.IsLoggedIn)
                {
                    return;
                }

                var responseCandidates = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler", "get", new Dictionary<string, string>(), Authentification.AuthentificationToken);
                // Fetching and parsing happen before any deletion, so an error here leaves local
                // data untouched.
                var restInterfaceCandidates = JsonConvert.DeserializeObject<List<RestInterfaceCandidate>>(responseCandidates.Body, SerializerSettings);

                var candidates = new List<Candidate>();
                foreach (var restInterfaceCandidate in restInterfaceCandidates)
                {
                    // Only id, names and birthday are taken. The remote id becomes the local
                    // Identifier string, and Classes "B" ends up in AdditionalData through the
                    // setter.
                    candidates.Add(new Candidate { Identifier = restInterfaceCandidate.Id.ToString(), Birthday = restInterfaceCandidate.Geburtstag, PreName = restInterfaceCandidate.Vorname, SurName = restInterfaceCandidate.Name, Classes = "B" });
                }

                // delete removed students from db
                var localSyncedCandidates = InterfaceDbServices.GetLocalSyncedCandidateIdents();
                var missingCandidateIds = new List<int>();
                foreach (var localSyncedCandidate in localSyncedCandidates)
                {
                    // A locally synced identifier missing from the remote list marks that
                    // candidate for deletion. For example, local 7 and 9 against remote 7 and 12
                    // deletes 9 and passes 7 and 12 to the import.
                    if (candidates.Where(x => x.Identifier == localSyncedCandidate).Count() == 0)
                    {
                        missingCandidateIds.Add(InterfaceDbServices.GetCandidateIdFromIdent(localSyncedCandidate));
                    }
                }

                // Deletion runs before the import and is skipped when nothing is missing.
                if (missingCandidateIds.Count > 0)
                {
                    CandidateDataSaveDbServices.DeleteCandidates(missingCandidateIds);
                }

                // insert new students
                var insertCount = InterfaceDbServices.ImportCandidates(candidates);
                LoggingServices.Log("inserted " + insertCount + " elems from interface");
            }
            catch (Exception ex)
            {
                LoggingServices.Log("error loading candidates from dravinor interface " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Error);
            }
        }

        public void LoadCandidateDetail(int candidateId)
        {
            try
            {
                if (!Authentification.IsLoggedIn)
                {
                    return;
                }

                // The local record supplies the remote identifier used in the URL.
                var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
                var responseCandidate = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler/" + candidate.Identifier, "get", new Dictionary<string, string>(), Authentification.AuthentificationToken);
                var restInterfaceCandidate = JsonConvert.DeserializeObject<RestInterfaceCandidate>(responseCandidate.Body, SerializerSettings);

                // Only the ratings entry keyed "data" is merged into the local candidate JSON.
                // When Lernstand is null or has no such entry, local data stays as it is.
                if (restInterfaceCandidate.Lernstand != null && restInterfaceCandidate.Lernstand.Beurteilungen.Where(x => x.Key == "data").Count() > 0)
                {
                    InterfaceDbServices.InsertCandidateTableDataJson(candidateId, InterfaceDataServices.MergeCandidateData(InterfaceDbServices.GetCandidateDataAsJson(candidateId), restInterfaceCandidate.Lernstand.Beurteilungen.Where(x => x.Key == "data").First().Value));
                }

                // State 2 is set even when nothing was merged, and SendCandidateData returns at
                // once for that state.
                InterfaceDbServices.SetCandidateTransferState(candidateId, 2);
            }
            catch (Exception ex)
            {
                LoggingServices.Log("error loading candidate detail from dravinor interface " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Error);
            }
        }

        public void SendCandidateData(int candidateId)
        {
            try
            {
                // State 2 counts as already in progress, so a repeated call, for example from the
                // next timer tick, does not start a second upload.
                if (InterfaceDbServices.GetCandidateTransferState(candidateId) == 2)
                {
                    return;
                }

                // Marked before loading and sending, so overlapping calls already see it.
                InterfaceDbServices.SetCandidateTransferState(candidateId, 2);

                var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
                var educationLevel = InterfaceDataServices.LoadEducationLevel(candidateId, candidate.ExaminationClassId);
                
                // Only Fahrstunden and Beurteilungen are uploaded; the area data from
                // LoadEducationLevel is left out.
                var educationLevelWithoutAreas = new RestEducationLevel { Fahrstunden = educationLevel.Fahrstunden, Beurteilungen = educationLevel.Beurteilungen };
                // Checked after the data is loaded. Being logged out, or a candidate without a
                // remote identifier, ends in state -1.
                if (!Authentification.IsLoggedIn || string.IsNullOrEmpty(candidate.Identifier))
                {
                    InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                    return;
                }

                // Runs on the thread pool through Task.Run. It contains no await, so the request
                // runs synchronously inside that task, and every exception is caught here instead
                // of escaping the async void method.
                async void action()
                {
                    try
                    {
                        var response = InterfaceServices.SendInterfaceRequest(BaseUrl + "/fahrschueler/" + candidate.Identifier + "/lernstand", "put", new Dictionary<string, string>() { { "body", JsonConvert.SerializeObject(educationLevelWithoutAreas, SerializerSettings) } }, Authentification.AuthentificationToken);
                        if (response.HttpCode == 200)
                        {
                            // Success sets state 1 on the GUI thread, then notifies the GUI with
                            // "uploaded|" plus the local id, for example "uploaded|42".
                            WebserviceHost.Instance.SystemUtilities.InvokeOnGuiThread(async () => { InterfaceDbServices.SetCandidateTransferState(candidateId, 1); });
                            InterfaceServices.SendInterfaceMessageToGui("uploaded|" + candidateId);
                        }
                        else
                        {
                            // Any status other than 200, or an exception, leaves the candidate at
                            // -1.
                            InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                        }
                    }
                    catch (Exception ex)
                    {
                        InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                        LoggingServices.Log("error async sending task from velnovik interface " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Error);
                    }
                }

                // Returns without waiting; the outer catch covers only failures before this point.
                Task.Run(action);
            }
            catch (Exception ex)
            {
                InterfaceDbServices.SetCandidateTransferState(candidateId, -1);
                LoggingServices.Log("error sending candidate from velnovik interface " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Error);
            }
        }

        public void CheckDataUpload()
        {
            // The first tick comes after 5000 ms, then one every 5000 ms. Each tick does nothing
            // unless the user is logged in and in rest mode.
            CheckTimer = new System.Threading.Timer((a) =>
            {
                if (!Authentification.IsLoggedIn || InterfaceType != "rest")
                {
                    return;
                }

                // Pending ids are read and uploads are started on the main thread. Each
                // SendCandidateData hands its HTTP request to the thread pool, and state 2 keeps a
                // running upload from starting twice.
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                {
                    var candidateIds = InterfaceDbServices.GetCandidateIdsToTransfer();
                    foreach (var candidateId in candidateIds)
                    {
                        SendCandidateData(candidateId);
                    }
                });
            }, null, 5000, 5000);
        }

        public void InitInterface()
        {
            // Transfer states are reset before the listener starts and before any upload runs.
            InterfaceDbServices.ResetCandidateTransferState();

            // Listens on every network address at port 8080.
            var server = new WebSocketListener(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 8080));

            // instruct the listener how to process the web socket headers
            var rfc6455 = new vtortola.WebSockets.WebSocketFactoryRfc6455();
            server.Standards.RegisterStandard(rfc6455);

            // Not awaited, so InitInterface returns at once.
            server.StartAsync();

            CancellationTokenSource cancellation = new CancellationTokenSource();
            // The token source is local and never cancelled, so the accept loop runs for the life
            // of the process.
            Task.Run(() => AcceptWebSocketClientsAsync(server, cancellation.Token));
        }

        async Task AcceptWebSocketClientsAsync(WebSocketListener server, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Each accepted socket replaces the previous one in CurrentClient; the earlier
                    // socket is not closed here.
                    CurrentClient = await server.AcceptWebSocketAsync(token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failed accept (e.g. the listener could not start) is tried again after a
                    // pause, so that the loop does not spin.
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }
        }

        public void Quit()
        {
            // Rest mode quits the app itself; otherwise the socket client is sent "exit", and
            // nothing happens if none is connected.
            if (InterfaceType == "rest")
            {
                WebserviceHost.Instance.SystemUtilities.Quit();
            }
            else
            {
                if (CurrentClient != null)
                {
                    CurrentClient.WriteString("exit");
                }
            }
        }
    }

    /// <summary>
    /// Carries Klasse, Art and PdfDokument under the service's field names.
    /// </summary>
    class RestDocument
    {
        public string Klasse { get; set; }
        public string Art { get; set; }
        public string PdfDokument { get; set; }
    }

    /// <summary>
    /// For one class, Auswertung maps keys to lists of education areas.
    /// </summary>
    class RestEducatioLevelAreaContainer
    {
        public string Klasse { get; set; }
        public Dictionary<string, List<RestEducationArea>> Auswertung { get; set; }
    }
}
