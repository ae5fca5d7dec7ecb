/*
 * Signs a user in against an Azure AD B2C authority through MSAL and hands out the access token.
 * The public client is built lazily from the constructor values on first use and then reused.
 * Authenticate tries a silent token for the first cached account and turns to an interactive
 * forced login when MSAL asks for UI. Failures are logged and yield null. The other members block
 * on that async call, and Logout removes every cached account.
 */
using Microsoft.Identity.Client;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace lernverlauf.core.Backend.Interface
{
    class AzureB2CAuthentification : IAuthentificationMethod
    {

        #region Properties

        /// <summary>
        /// Backing field for ClientApp; stays null until the first access.
        /// </summary>
        private IPublicClientApplication _clientApp;
        private string ClientId { get; set; }
        private string[] Scopes { get; set; }
        private string SpecialRedirectUri { get; set; }
        private string LoginUrl { get; set; }

        #endregion

        public AzureB2CAuthentification(string clientId, string[] scopes, string specialRedirectUri, string loginUrl)
        {
            ClientId = clientId;
            Scopes = scopes;
            SpecialRedirectUri = specialRedirectUri;
            LoginUrl = loginUrl;
        }

        /// <summary>
        /// Built on first access and reused, so the constructor values take effect only then, and
        /// later changes to them would not reach the client.
        /// </summary>
        private IPublicClientApplication ClientApp
        {
            get
            {
                if (_clientApp == null)
                {
                    _clientApp = PublicClientApplicationBuilder.Create(ClientId)
                    .WithB2CAuthority(LoginUrl)
                    .WithRedirectUri(SpecialRedirectUri ?? "msal" + ClientId + "://auth")
                    .Build();
                }

                return _clientApp;
            }
        }

        /// <summary>
        /// The user name and password are not used. This blocks on the async flow through .Result.
        /// A failed or cancelled sign-in throws, so the caller does not go on as if signed in.
        /// </summary>
        public void Authenticate(string userName, string password)
        {
            AuthenticationResult result = Authenticate().Result;
            if (result == null)
                throw new UnauthorizedAccessException("sign-in failed or was cancelled");
        }

        /// <summary>
        /// Passing false skips the cache and goes straight to the interactive forced login;
        /// failures on that path land in the outer catch. Returns null whenever no token was
        /// obtained.
        /// </summary>
        public async Task<AuthenticationResult> Authenticate(bool trySilentTokenRefresh = true)
        {
            AuthenticationResult authResult = null;
            // This call sits outside the try blocks, so its exceptions reach the caller.
            var accounts = await ClientApp.GetAccountsAsync();
            try
            {
                try
                {
                    // FirstOrDefault yields null when no account is cached. MSAL then rejects the
                    // silent call with MsalUiRequiredException, which leads to the interactive
                    // path.
                    var firstAccount = accounts.FirstOrDefault();
                    if (trySilentTokenRefresh)
                        authResult = await ClientApp.AcquireTokenSilent(Scopes, firstAccount).ExecuteAsync();
                    else
                        authResult = await ClientApp.AcquireTokenInteractive(Scopes).WithPrompt(Prompt.ForceLogin).WithParentActivityOrWindow(WebserviceHost.Instance.SystemUtilities.ApplicationInstance).ExecuteAsync();
                }
                catch (MsalUiRequiredException)
                {
                    try
                    {
                        // A MsalUiRequiredException happened on AcquireTokenSilent. This indicates you need to call AcquireTokenInteractive to acquire a token
                        authResult = await ClientApp.AcquireTokenInteractive(Scopes).WithPrompt(Prompt.ForceLogin).WithParentActivityOrWindow(WebserviceHost.Instance.SystemUtilities.ApplicationInstance).ExecuteAsync();
                    }
                    catch (Exception ex2)
                    {
                        LoggingServices.Log($"Acquire token interactive failed. See exception message for details: {ex2.Message}\n{ex2.StackTrace}", LoggingServices.LogLevel.Critical);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingServices.Log($"Authentication failed. See exception message for details: {ex.Message}\n{ex.StackTrace}", LoggingServices.LogLevel.Critical);
            }

            // Both a failed silent call and a failed interactive call end here with null.
            if (authResult == null)
                return null;

            string sub = DecodeJwt(authResult.AccessToken).Claims.FirstOrDefault(claim => claim.Type == "sub")?.Value;
            string oid = DecodeJwt(authResult.AccessToken).Claims.FirstOrDefault(claim => claim.Type == "oid")?.Value;
            string givenName = DecodeJwt(authResult.AccessToken).Claims.FirstOrDefault(claim => claim.Type == "given_name")?.Value;
            string familyName = DecodeJwt(authResult.AccessToken).Claims.FirstOrDefault(claim => claim.Type == "family_name")?.Value;
            string displayName = DecodeJwt(authResult.AccessToken).Claims.FirstOrDefault(claim => claim.Type == "name")?.Value;

            return authResult;
        }

        /// <summary>
        /// Blocks on each async step. Errors are logged and not rethrown.
        /// </summary>
        public void Logout()
        {
            try
            {
                var accounts = ClientApp.GetAccountsAsync().Result;
                // The account list is fetched again after each removal, and the loop ends only
                // when none are left.
                while (accounts.Any())
                {
                    ClientApp.RemoveAsync(accounts.FirstOrDefault()).Wait();
                    accounts = ClientApp.GetAccountsAsync().Result;
                }
            }
            catch (Exception ex)
            {
                LoggingServices.Log("error in logout: " + ex.Message + "\n" + ex.StackTrace, LoggingServices.LogLevel.Critical);
            }
        }

        /// <summary>
        /// Blocks on Authenticate with the silent attempt first, so a user already signed in gets
        /// no prompt. Returns null when sign-in yields no result.
        /// </summary>
        public JwtSecurityToken GetUserToken()
        {
            AuthenticationResult result = Authenticate().Result;
            if (result != null)
                return DecodeJwt(result.AccessToken);

            return null;
        }

        /// <summary>
        /// ReadJwtToken only parses the header and claims. It checks neither the signature nor the
        /// lifetime, and it throws on text that is not a well-formed JWT.
        /// </summary>
        private JwtSecurityToken DecodeJwt(string jwt)
        {
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            return handler.ReadJwtToken(jwt);
        }
    }
}
