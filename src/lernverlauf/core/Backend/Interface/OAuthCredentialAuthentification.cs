/*
 * Manages an OAuth password-grant token. Authenticate posts the credentials to the token URL and,
 * on HTTP 200, keeps access_token in memory and in the "oauthtoken" setting. Logout posts the
 * token to the logout URL and clears both copies only on 200. IsLoggedIn checks only that a token
 * exists and reloads it from the setting when the memory copy is empty, so it makes no network
 * call and does not check expiry.
 */
using lernverlauf.core.Backend.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Interface
{
    class OAuthCredentialAuthentification : IAuthentificationMethod
    {
        public string LoginUrl { get; set; }

        public string LogoutUrl { get; set; }

        public string ClientSecret { get; set; }

        public string ClientId { get; set; }

        public string AuthentificationToken { get; set; }

        public bool UsePostParameter { get; set; }

        public bool IsLoggedIn
        {
            get
            {
                // While no token is stored, every IsLoggedIn call reads the setting again.
                if (string.IsNullOrEmpty(AuthentificationToken))
                {
                    AuthentificationToken = Database.PersistanceDbServices.LoadSetting("oauthtoken");
                }

                return !string.IsNullOrEmpty(AuthentificationToken);
            }
        }

        public OAuthCredentialAuthentification(string clientId, string clientSecret, string loginUrl, string logoutUrl,
            bool usePostParameter=false)
        {
            LoginUrl = loginUrl;
            ClientId = clientId;
            ClientSecret = clientSecret;
            LogoutUrl = logoutUrl;
            UsePostParameter = usePostParameter;
        }

        public void Authenticate(string userName, string password)
        {
            WebServiceResponse response = null;
            // With UsePostParameter the credentials go as form fields under "username". Otherwise
            // they are escaped into the query string under "email", and null values are sent as
            // empty.
            if (UsePostParameter)
                response = InterfaceServices.SendInterfaceRequest(LoginUrl, "post",
                    new Dictionary<string, string>()
                    {
                        {"grant_type", "password"},
                        {"username", userName},
                        {"password", password},
                        {"client_id", ClientId},
                        {"client_secret", ClientSecret}
                    });
            else
                response = InterfaceServices.SendInterfaceRequest(
                    LoginUrl + "?grant_type=password&email=" + Uri.EscapeDataString(userName ?? "") + "&password=" +
                    Uri.EscapeDataString(password ?? "") + "&client_id=" +
                    Uri.EscapeDataString(ClientId ?? "") + "&client_secret=" + Uri.EscapeDataString(ClientSecret ?? ""),
                    "post", new Dictionary<string, string>());
            // A null response or any non-200 code leaves the current token unchanged.
            if (response?.HttpCode == 200)
            {
                var tokenResponse =
                    JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Body);

                // Throws KeyNotFoundException when a 200 body has no access_token.
                AuthentificationToken = tokenResponse["access_token"];
                Database.PersistanceDbServices.StoreSetting("oauthtoken", AuthentificationToken);
            }
        }

        public void Logout()
        {
            var response = InterfaceServices.SendInterfaceRequest(LogoutUrl, "post", new Dictionary<string, string>()
            {
            }, AuthentificationToken);

            // On failure both token copies stay, so IsLoggedIn keeps reporting true.
            if (response?.HttpCode == 200)
            {
                AuthentificationToken = null;
                Database.PersistanceDbServices.StoreSetting("oauthtoken", "");
            }
        }
    }
}
