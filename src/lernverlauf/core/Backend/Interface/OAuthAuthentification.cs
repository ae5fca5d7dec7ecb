/*
 * Signs a user in through an OpenID Connect client that opens the platform browser view on the GUI
 * thread, keeps the access token in memory and stores the refresh token, identity token and user
 * name as settings. Authenticate runs one interactive login at a time, and after a successful
 * login HandlingCurrentOrganisationId compares the organisation claim in the access token with the
 * stored id and may wipe local user data. RefreshToken swaps an expired access token for a new one
 * using the in-memory refresh token, and Logout ends the provider session and clears the stored
 * token. The remaining classes are serializable data shapes for REST payloads such as candidates,
 * instructors, education levels and sessions.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using lernverlauf.core.Backend.Database;
using Microsoft.AppCenter;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Threading;

namespace lernverlauf.core.Backend.Interface
{
    /// <summary>
    /// Implements IAuthentificationMethod with one OidcClient per call; the client options are
    /// built afresh from the constructor values each time, so they must be set before any login,
    /// refresh or logout.
    /// </summary>
    class OAuthAuthentification : IAuthentificationMethod
    {
        private string ClientId { get; set; }
        private string ClientSecret { get; set; }
        private string Scope { get; set; }
        private string LoginUrl { get; set; }
        /// <summary>
        /// Holds the access token; IsLoggedIn depends only on it being non-empty, and Authenticate
        /// starts a browser login only while it is null.
        /// </summary>
        public string AuthentificationToken { get; set; }

        /// <summary>
        /// Set before the GUI-thread work is queued and cleared when that work ends, so a second
        /// Authenticate call in between returns at once.
        /// </summary>
        private bool LoginPending { get; set; }

        /// <summary>
        /// Checked and set inside the GUI-thread action, so a refresh queued while another is
        /// running is skipped.
        /// </summary>
        private bool RefreshPending { get; set; }

        /// <summary>
        /// Filled only by a login or a successful refresh; RefreshToken reads this field, not the
        /// stored "oauthtoken" setting, and refreshes only when it is non-empty.
        /// </summary>
        private string RefreshTokenString { get; set; }

        /// <summary>
        /// Taken from the login result and set to null when a login returns no access token.
        /// </summary>
        public DelegatingHandler RefreshTokenHandler { get; set; }

        public bool IsLoggedIn
        {
            get
            {
                return !string.IsNullOrEmpty(AuthentificationToken);
            }
        }

        public OAuthAuthentification(string clientId, string clientSecret, string scope, string loginUrl)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            Scope = scope;
            LoginUrl = loginUrl;
        }

        /// <summary>
        /// userName and password are not used; the credentials are gathered by the provider's
        /// browser page. The method returns silently while a login is pending or LoginUrl is
        /// unreachable, and callback runs only after a successful login.
        /// </summary>
        public void Authenticate(string userName, string password, Action callback = null)
        {
            if (LoginPending)
                return;
            if (!InterfaceServices.IsUrlReachable(LoginUrl))
                return;
            LoginPending = true;
            // The login opens BrowserView, so it runs on the GUI thread; Authenticate returns
            // before the login finishes.
            WebserviceHost.Instance.SystemUtilities.InvokeOnGuiThread(async () => {
                var options = new OidcClientOptions
                {
                    ClientId = ClientId,
                    Scope = Scope,
                    Authority = LoginUrl,
                    Browser = (IBrowser)WebserviceHost.Instance.SystemUtilities.BrowserView,
                    RedirectUri = "io.identitymodel.native://callback",
                    ClientSecret = ClientSecret,
                    RefreshTokenInnerHttpHandler = new HttpClientHandler()
                };
                options.BackchannelHandler = new HttpClientHandler();

                var client = new OidcClient(options);
                try
                {
                    // When a token is already held no login happens, but LoginPending is still
                    // reset and the start page is shown.
                    if (AuthentificationToken == null)
                    {
                        LoginResult result = await client.LoginAsync(new LoginRequest(), CancellationToken.None);
                        AuthentificationToken = result.AccessToken;
                        // A result without access token clears the in-memory tokens and both
                        // stored token settings, then calls Quit.
                        if (result.AccessToken == null)
                        {
                            AuthentificationToken = null;
                            RefreshTokenString = null;
                            RefreshTokenHandler = null;
                            PersistanceDbServices.StoreSetting("oauthtoken", "");
                            PersistanceDbServices.StoreSetting("oauthidenttoken", "");
                            WebserviceHost.Instance.SystemUtilities.Quit();
                        }
                        else
                        {
                            // Runs before the tokens are stored and before callback, so any data
                            // wipe for a changed organisation is done before the caller continues.
                            HandlingCurrentOrganisationId(AuthentificationToken);
                            PersistanceDbServices.StoreSetting("oauthtoken", result.RefreshToken);
                            PersistanceDbServices.StoreSetting("oauthidenttoken", result.IdentityToken);
                            RefreshTokenString = result.RefreshToken;
                            RefreshTokenHandler = result.RefreshTokenHandler;

                            // Logs only when the user name differs from the last stored one; the
                            // new name is stored right after, so repeated logins of one user log
                            // once.
                            if (PersistanceDbServices.LoadSetting("oauthuser") != result.User.Identity.Name)
                            {
                                LoggingServices.Log("login instructor " + result.User.Identity.Name, LoggingServices.LogLevel.AppCenter);
                            }
                            PersistanceDbServices.StoreSetting("oauthuser", result.User.Identity.Name);
                            // The AppCenter user id is set only when an "appcenterid" config value
                            // exists.
                            if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("appcenterid")))
                            {
                                AppCenter.SetUserId(result.User.Identity.Name);
                            }
                            if (callback != null)
                            {
                                callback();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Exceptions from the login are caught without action, so this reset and the start
                // page happen after success, failure or an exception alike.
                LoginPending = false;
                WebserviceHost.Instance.SystemUtilities.ShowStartPage();
            });
        }

        /// <summary>
        /// Decides from the "FahrschuleId" claim, the stored "fahrschuleid" and the
        /// "resetuserentries" flag whether local user data is kept. Example: stored "A", claim "B"
        /// wipes data, stores "B" and sets the flag to "true"; claim "A" only sets the flag to
        /// "false"; both settings empty with claim "A" stores "A" and sets "false" without a wipe.
        /// </summary>
        private void HandlingCurrentOrganisationId(string authentificationToken)
        {
            var decodedToken = InterfaceServices.DecodeJwtToken(authentificationToken);
            string currentId = PersistanceDbServices.LoadSetting("fahrschuleid");
            string resetFlag = PersistanceDbServices.LoadSetting("resetuserentries");
            if (decodedToken.Payload.ContainsKey("FahrschuleId"))
            {
                // The claim value is cast to string, so a non-string claim throws; in Authenticate
                // that is caught and the tokens are not stored.
                var receivedOrganisationId = (string)decodedToken.Payload["FahrschuleId"];
                if (string.IsNullOrEmpty(currentId) && string.IsNullOrEmpty(resetFlag))
                {
                    PersistanceDbServices.StoreSetting("fahrschuleid", receivedOrganisationId);
                    PersistanceDbServices.StoreSetting("resetuserentries", "false");
                    return;
                }
                if (receivedOrganisationId.Equals(currentId))
                {
                    PersistanceDbServices.StoreSetting("resetuserentries", "false");
                    return;
                }
                if (!string.IsNullOrEmpty(currentId) && !receivedOrganisationId.Equals(currentId))
                {
                    DatabaseServices.DeleteAllUserData();
                    PersistanceDbServices.StoreSetting("fahrschuleid", receivedOrganisationId);
                    PersistanceDbServices.StoreSetting("resetuserentries", "true");
                    return;
                }
                // Stored id is empty but a flag already exists, so the device has logged in before
                // without a school id. Local data is wiped and the received id is stored, so a
                // later login of the same school keeps its data.
                if (string.IsNullOrEmpty(currentId) && !string.IsNullOrEmpty(resetFlag))
                {
                    DatabaseServices.DeleteAllUserData();
                    PersistanceDbServices.StoreSetting("fahrschuleid", receivedOrganisationId);
                    PersistanceDbServices.StoreSetting("resetuserentries", "true");
                }
                return;
            }
            // Without the claim, a device with no stored id only gets the flag set to "false",
            // whatever the earlier flag was.
            if (string.IsNullOrEmpty(currentId) && string.IsNullOrEmpty(resetFlag))
            {
                PersistanceDbServices.StoreSetting("resetuserentries", "false");
                return;
            }
            if (string.IsNullOrEmpty(currentId) && !string.IsNullOrEmpty(resetFlag))
            {
                PersistanceDbServices.StoreSetting("resetuserentries", "false");
                return;
            }
            // A stored id with a token lacking the claim wipes user data and sets the flag to
            // "true", but the stored id itself is kept.
            if (!string.IsNullOrEmpty(currentId))
            {
                DatabaseServices.DeleteAllUserData();
                PersistanceDbServices.StoreSetting("resetuserentries", "true");
            }
        }

        /// <summary>
        /// Returns without work when not logged in or while the decoded token is still valid;
        /// otherwise it refreshes on the GUI thread, waiting synchronously for RefreshTokenAsync
        /// there.
        /// </summary>
        public void RefreshToken()
        {
            if (!IsLoggedIn)
            {
                return;
            }
            // Refreshes only once the access token has expired; the expiry check uses
            // DateTime.UtcNow, as ValidTo is in UTC. A token that cannot be decoded (null) always
            // goes on to a refresh attempt.
            JwtSecurityToken decodedToken = InterfaceServices.DecodeJwtToken(AuthentificationToken);
            if (decodedToken != null)
                if (decodedToken.ValidTo > DateTime.UtcNow)
                    return;
            // If the host or its SystemUtilities is null, no refresh is queued and the expired
            // token stays in place.
            WebserviceHost.Instance?.SystemUtilities?.InvokeOnGuiThread(() => {
                if (RefreshPending)
                    return;
                try
                {
                    RefreshPending = true;
                    var options = new OidcClientOptions
                    {
                        ClientId = ClientId,
                        Scope = Scope,
                        Authority = LoginUrl,
                        Browser = (IBrowser)WebserviceHost.Instance.SystemUtilities.BrowserView,
                        RedirectUri = "http://127.0.0.1/request/interface/logincallback",
                        ClientSecret = ClientSecret,
                        RefreshTokenInnerHttpHandler = new HttpClientHandler()
                    };
                    options.BackchannelHandler = new HttpClientHandler();

                    var client = new OidcClient(options);
                    if (!string.IsNullOrEmpty(RefreshTokenString))
                    {
                        var result = client.RefreshTokenAsync(RefreshTokenString).Result;
                        // When the refresh yields no access token both old tokens are kept, so a
                        // later call tries again with the same refresh token.
                        if (result.AccessToken != null)
                        {
                            AuthentificationToken = result.AccessToken;
                            RefreshTokenString = result.RefreshToken;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged with message and stack trace, and RefreshPending is reset
                    // after this so later refreshes can run.
                    LoggingServices.Log("error refreshing token " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Error);
                }
                RefreshPending = false;
            });
        }

        /// <summary>
        /// Overload without callback, passing null so no action runs after login.
        /// </summary>
        public void Authenticate(string userName, string password)
        {
            Authenticate(userName, password, null);
        }

        /// <summary>
        /// Returns when LoginUrl is unreachable; otherwise it logs out in a hidden browser view
        /// with the stored identity token as hint, and only after LogoutAsync succeeds clears the
        /// access token and the "oauthtoken" and "currentexaminer" settings. The start page is
        /// shown whether or not logout succeeded.
        /// </summary>
        public void Logout()
        {
            try
            {
                if (!InterfaceServices.IsUrlReachable(LoginUrl))
                {
                    return;
                }
                WebserviceHost.Instance.SystemUtilities.InvokeOnGuiThread(async () => {
                    var options = new OidcClientOptions
                    {
                        ClientId = ClientId,
                        Scope = Scope,
                        Authority = LoginUrl,
                        Browser = (IBrowser)WebserviceHost.Instance.SystemUtilities.BrowserView,
                        ClientSecret = ClientSecret,
                        PostLogoutRedirectUri = "io.identitymodel.native://callback"
                    };
                    options.BackchannelHandler = new HttpClientHandler();

                    var client = new OidcClient(options);
                    try
                    {
                        await client.LogoutAsync(new LogoutRequest()
                        {
                            IdTokenHint = PersistanceDbServices.LoadSetting("oauthidenttoken"),
                            BrowserDisplayMode = DisplayMode.Hidden
                        });
                        AuthentificationToken = null;
                        PersistanceDbServices.StoreSetting("oauthtoken", "");
                        PersistanceDbServices.StoreSetting("currentexaminer", "");
                    }
                    catch (Exception)
                    {
                    }
                    WebserviceHost.Instance.SystemUtilities.ShowStartPage();
                });
            }
            catch (Exception e)
            {
                // Logged at Critical level for exceptions raised outside the inner handler, such
                // as from the reachability check.
                LoggingServices.Log("error in logout: " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Critical);
            }
        }
    }
    /// <summary>
    /// Nullable fields let a payload leave the lesson count and assignment state unset instead of
    /// forcing zero or false.
    /// </summary>
    [Serializable]
    public class RestInterfaceCandidate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Vorname { get; set; }
        public DateTime Geburtstag { get; set; }
        public int? Anzahlfahrstunden { get; set; }
        public List<string> Klassen { get; set; }
        public RestEducationLevel Lernstand { get; set; }
        public bool? IstZugeordnet { get; set; }
    }
    [Serializable]
    class RestInterfaceInstructor
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Vorname { get; set; }
        /// <summary>
        /// Maps the snake_case JSON key onto this property for Newtonsoft.Json.
        /// </summary>
        [JsonProperty("is_logged_in_driving_instructor")]
        public bool isLoggedInDrivingInstructor { get; set; }
    }
    /// <summary>
    /// Carries an HTTP status code, the response body and headers as name-value pairs.
    /// </summary>
    public class WebServiceResponse
    {
        public int HttpCode { get; set; }
        public string Body { get; set; }
        public Dictionary<string, string> Header { get; set; }
    }
    [Serializable]
    public class RestAssessment
    {
        public string Key { get; set; }
        public string Value { get; set; }

    }
    [Serializable]
    public class RestEducationArea
    {
        public string Name { get; set; }
        public List<RestEducationField> Lernfelder { get; set; }
    }
    [Serializable]
    public class RestEducationField
    {
        /// <summary>
        /// Verlauf starts as an empty list, so a new object can be filled without a null check.
        /// </summary>
        public RestEducationField()
        {
            Verlauf = new List<int>();
        }

        public string Name { get; set; }
        public List<int> Verlauf { get; set; }
        public bool Abgeschlossen { get; set; }
    }
    [Serializable]
    public class RestEducationLevel
    {
        /// <summary>
        /// All three lists start empty, so a freshly built level has no null collections.
        /// </summary>
        public RestEducationLevel()
        {
            Beurteilungen = new List<RestAssessment>();
            Lernbereiche = new List<RestEducationArea>();
            Fahrstunden = new List<RestEducationSession>();
        }

        public List<RestAssessment> Beurteilungen { get; set; }
        public List<RestEducationArea> Lernbereiche { get; set; }
        public List<RestEducationSession> Fahrstunden { get; set; }
    }
    /// <summary>
    /// Start times are nullable while durations are plain ints defaulting to zero;
    /// UeberlandsfahrtGfa alone among the flags is nullable.
    /// </summary>
    [Serializable]
    public class RestEducationSession
    {
        public DateTime? Start { get; set; }
        public DateTime? Ende { get; set; }
        public string Erinnerung { get; set; }
        public DateTime? UebungStart { get; set; }
        public DateTime? UeberlandStart { get; set; }
        public DateTime? AutobahnStart { get; set; }
        public DateTime? NachtStart { get; set; }
        public int UebungDauer { get; set; }
        public int UeberlandDauer { get; set; }
        public int AutobahnDauer { get; set; }
        public int NachtDauer { get; set; }
        public bool Uebungsfahrt { get; set; }
        public bool Ueberlandfahrt { get; set; }
        public bool Autobahnfahrt { get; set; }
        public bool Nachtfahrt { get; set; }
        public bool UebungsfahrtGfa { get; set; }
        public bool? UeberlandsfahrtGfa { get; set; }
        public bool AutobahnfahrtGfa { get; set; }
        public bool NachtfahrtGfa { get; set; }
        public string UnterschriftFahrlehrer { get; set; }
        public string UnterschriftSchueler { get; set; }
        public string Klasse { get; set; }
    }
}
