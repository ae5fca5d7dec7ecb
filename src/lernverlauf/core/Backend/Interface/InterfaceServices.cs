/*
 * Static helpers shared by platform modules: a lazily chosen GUI backend, a loopback WebSocket
 * channel for pushing text to the GUI, and outgoing HTTP calls. Every GUI-facing method first
 * calls InitGuiInterface, which picks an IDataInterface implementation from the "interface"
 * setting, caches it in a static property and then forwards the call to it.
 * StartInterfaceMessageChannel starts a listener and a background accept loop that stores the
 * latest client in CurrentClient, which SendInterfaceMessageToGui reads. SendInterfaceRequest
 * builds a new HttpClient per call and sends one of several request shapes. It replays the request
 * once on 401, follows a 301 by scanning the body, and returns null on any error.
 */
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice.Response;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using vtortola.WebSockets;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Interface
{

    /**
	 * Class providing functions that can be called from different platform specific modules
	 */
    public class InterfaceServices
	{
		/// <summary>
		/// Stays null until the first successful InitGuiInterface call, and is then shared by every
		/// static caller.
		/// </summary>
		private static IDataInterface GuiInterface { get; set; }
		private static IAuthentificationMethod AuthentificationMethod { get; set; }
		/// <summary>
		/// True only after the default branch ran, which makes the next InitGuiInterface call read
		/// the setting again.
		/// </summary>
		private static bool ReloadGuiInterface { get; set; } = false;
		/// <summary>
		/// Most recently accepted WebSocket client. Each accept overwrites it, so only the latest
		/// connection receives messages, and it stays null until a client connects.
		/// </summary>
		private static WebSocket CurrentClient { get; set; } = null;

		public static void InitGuiInterface()
		{
			// Any exception, including one from a backend constructor, is only logged.
			// GuiInterface then keeps its earlier value, which may still be null.
			try
			{
				if (GuiInterface == null || ReloadGuiInterface)
				{
					LoggingServices.Log("loading gui interface " + ConfigurationServices.GetConfigSetting("interface"));

					// The flag is cleared before the switch so that only the default branch can
					// set it again. An unknown or missing "interface" setting falls back to
					// Sylevex but is looked up again on every call until a known name is
					// configured.
					ReloadGuiInterface = false;

					switch (ConfigurationServices.GetConfigSetting("interface"))
					{
						case "sylevex":
							GuiInterface = new SylevexInterface();
							break;
						case "dravinor":
							GuiInterface = new DraviNorInterface();
							break;
						case "vogel":
							GuiInterface = new VogelInterface();
							break;
						case "velnovik":
							GuiInterface = new VelnovikInterface();
							break;
						default:
							GuiInterface = new SylevexInterface();
							ReloadGuiInterface = true;
							break;
					}
				}
			}
			catch (Exception e)
			{
				LoggingServices.Log("error init gui interface " + e.Message + " " + e.StackTrace, LoggingServices.LogLevel.Error);
			}
		}


		public static JsonResponse CallGuiFunction(DecodedRequestData data)
		{
			// Each forwarding method below calls InitGuiInterface first, so the backend exists and
			// a fallback choice is looked up again.
			InitGuiInterface();
			return GuiInterface.CallInterfaceFunction(data);
		}

		public static void Quit()
		{
			InitGuiInterface();
			GuiInterface.Quit();
		}

		public static void Login()
		{
			InitGuiInterface();
			// The backend's Login receives an empty user name and an empty password.
			GuiInterface.Login("", "");
		}

		public static void InitInterface()
		{
			InitGuiInterface();
			GuiInterface.InitInterface();
		}


		public static void CheckDataUpload()
		{
			InitGuiInterface();
			GuiInterface.CheckDataUpload();
		}

		public static void StartInterfaceMessageChannel()
		{
			try
			{
				// The port comes from "interface.messageport". If it is missing or not numeric,
				// the exception is swallowed and no channel is started.
				// Only the GUI on this device connects to it, so it listens on loopback alone.
				var server = new WebSocketListener(new IPEndPoint(IPAddress.Loopback, int.Parse(ConfigurationServices.GetConfigSetting("interface.messageport"))));
				// Only RFC 6455 is registered, so only clients using that handshake are accepted.
				var rfc6455 = new WebSocketFactoryRfc6455();
				server.Standards.RegisterStandard(rfc6455);
				// The start task is not awaited, so a failure while starting is not caught by the
				// surrounding try.
				server.StartAsync();

				// Nothing here cancels this source, so the accept loop runs for the life of the
				// process.
				var cancellation = new CancellationTokenSource();

				Task.Run(() => AcceptWebSocketClientsAsync(server, cancellation.Token));
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Accepts clients until the token is cancelled. Each accepted socket replaces
		/// CurrentClient, and the previous socket is not closed here.
		/// </summary>
		public static async Task AcceptWebSocketClientsAsync(WebSocketListener server, CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				try
				{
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

		public static void SendInterfaceMessageToGui(string message)
		{
			// Until a client has connected there is nowhere to send, so the message is dropped.
			if (CurrentClient == null)
				return;
			try
			{
				// Write errors, such as a closed connection, are ignored. CurrentClient keeps that
				// socket until the next accept replaces it.
				CurrentClient.WriteString(message);
			}
			catch (Exception)
			{

			}
		}
        
        /// <summary>
        /// Gzips the UTF-8 bytes of content into a ByteArrayContent and sets no headers on the
        /// result.
        /// </summary>
        public static HttpContent CompressRequestContent(string content)
        {
        	var memoryStream = new MemoryStream();
        	using (var mStream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
        	{
        		// Disposing the GZipStream writes the gzip trailer into memoryStream and closes
        		// it. ToArray still works on a closed MemoryStream, so it is read only after this
        		// block so that the payload is complete.
        		using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
        		{
        			mStream.CopyTo(gzipStream);
        		}
        	}

			return new ByteArrayContent(memoryStream.ToArray());
		}

        /**
		 * @param url
		 * @param method
		 * @param parameter
		 * @param accessToken   oauth2 access token (optinonal, for instance for surfconext)
		 * @param authUser      (optional, for instance for fair central services server)
		 * @param authPassword  (optional, and so on ...)
		 * @param additionalHeader	(optional)
		 * @return
		 */
        public static WebServiceResponse SendInterfaceRequest(string url, string method, Dictionary<string, string> parameter = null, string accessToken = null, string authUser = null, string authPassword = null, Dictionary<string, string> additionalHeader = null, DelegatingHandler customClientHandler = null)
        {
            //note: must call this also here for android, otherwise TLS 1.2 connection will not be supported 
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			// Follows redirects automatically. It is used only when no customClientHandler is
			// given.
			var clientHandler = new HttpClientHandler
			{
				AllowAutoRedirect = true
			};         

            try
            {
                var client = customClientHandler != null
	                ? new HttpClient(customClientHandler)
	                : new HttpClient(clientHandler);
                // A bearer token takes precedence over user and password. Otherwise a Basic header
                // is always sent, even with no credentials: two nulls give ":" and the header
                // value "Og==".
                if (accessToken != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(new UTF8Encoding().GetBytes(authUser + ":" + authPassword)));
                }

                // Only the "ETag" key is used, and it becomes If-None-Match. The server may then
                // answer 304 with an empty body, which is returned like any other status. Other
                // keys are ignored.
                if (additionalHeader != null)
                {
                    foreach (KeyValuePair<string, string> entry in additionalHeader)
                    {
                        if (entry.Key == "ETag")
                        {
                            if (!string.IsNullOrEmpty(entry.Value))
                                client.DefaultRequestHeaders.IfNoneMatch.Add(new EntityTagHeaderValue(entry.Value));
                        }
                    }
                }

                var paramUrl = url;
                var httpResponse = new HttpResponseMessage();

                // "post" and "putform" send parameter form-encoded, as an empty form when it is
                // null. "put" and "postbody" send parameter["body"] as JSON, "file" uploads the
                // base64 text in parameter["content"] as a PDF part, and anything else is a GET.
                // The JSON and file cases need those keys and a non-null parameter; otherwise the
                // exception is caught and null is returned.
                switch (method)
                {
                    case "post":
                        LoggingServices.Log(@"[InterfaceServices.SendInterfaceRequest] Sending request (method = post): " + paramUrl,  LoggingServices.LogLevel.Debug);
                        httpResponse = client.PostAsync(new Uri(paramUrl), new FormUrlEncodedContent(parameter ?? new Dictionary<string, string>())).Result;
                        break;
                    case "put":
                    case "postbody":
	                    var httpMethod = method == "put" ? HttpMethod.Put : HttpMethod.Post;
	                    var message = new HttpRequestMessage(httpMethod, paramUrl);
                        message.Content = new StringContent(parameter["body"], Encoding.UTF8, "application/json");
                        LoggingServices.Log(@"[InterfaceServices.SendInterfaceRequest] Sending request (method = postbody): " + paramUrl,  LoggingServices.LogLevel.Debug);
                        httpResponse = client.SendAsync(message).Result;
                        break;
                    case "putform":
	                    LoggingServices.Log(@"[InterfaceServices.SendInterfaceRequest] Sending request (method = putform): " + paramUrl,  LoggingServices.LogLevel.Debug);
                        httpResponse = client.PutAsync(new Uri(paramUrl), new FormUrlEncodedContent(parameter ?? new Dictionary<string, string>())).Result;
                        break;
                    case "file":
	                    var formData = new MultipartFormDataContent();
	                    // parameter["parameter"] is the form field name, and parameter["filename"]
	                    // is the file name of the part.
	                    var fileContent = new ByteArrayContent(Convert.FromBase64String(parameter["content"]));
	                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/pdf");
	                    formData.Add(fileContent, parameter["parameter"], parameter["filename"]);
	                    httpResponse = client.PutAsync(new Uri(paramUrl), formData).Result;
	                    break;
                    default:
                        if (parameter != null)
                        {
                            // Keys are added unencoded and values go through UrlEncode, so {a:"x
                            // y", b:"1"} on .../p yields .../p?a=x+y&b=1.
                            var i = 0;
                            foreach (KeyValuePair<string, string> entry in parameter)
                            {
                                paramUrl += (i == 0 ? "?" : "&") + entry.Key + "=" + HttpUtility.UrlEncode(entry.Value);
                                i++;
                            }
                        }

                        LoggingServices.Log(@"[InterfaceServices.SendInterfaceRequest] Sending request (method = get): " + paramUrl, LoggingServices.LogLevel.Debug);

                        // .Result blocks the calling thread. A failure surfaces as an
                        // AggregateException, which the catch below handles.
                        httpResponse = client.GetAsync(new Uri(paramUrl)).Result;
                        break;
                }

                //check for redirect code 401 which indicates that we need to reforward a post request
                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // RequestMessage holds the URI the handler last requested after any automatic
                    // redirects, so the replay goes there with the same default headers. It is
                    // sent once, and a second 401 is returned as is.
                    var reUrl = httpResponse.RequestMessage.RequestUri;
                    switch (method)
                    {
                        case "post":
                            httpResponse = client.PostAsync(reUrl, new FormUrlEncodedContent(parameter ?? new Dictionary<string, string>())).Result;
                            break;
                        case "put":
                        case "postbody":
                            httpResponse = client.SendAsync(new HttpRequestMessage(method == "put" ? HttpMethod.Put : HttpMethod.Post, reUrl) { Content = new StringContent(parameter["body"], Encoding.UTF8, "application/json") }).Result;
                            break;
                        case "putform":
                            httpResponse = client.PutAsync(reUrl, new FormUrlEncodedContent(parameter ?? new Dictionary<string, string>())).Result;
                            break;
                        case "file":
                            var fileRetry = new MultipartFormDataContent();
                            var fileRetryContent = new ByteArrayContent(Convert.FromBase64String(parameter["content"]));
                            fileRetryContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/pdf");
                            fileRetry.Add(fileRetryContent, parameter["parameter"], parameter["filename"]);
                            httpResponse = client.PutAsync(reUrl, fileRetry).Result;
                            break;
                        default:
                            httpResponse = client.GetAsync(reUrl).Result;
                            break;
                    }
                }

                // The body is read for every status, since the 301 branch scans it and it becomes
                // Body.
                var responseBody = httpResponse.Content.ReadAsStringAsync().Result;
                if (httpResponse.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    var hrefMatch = Regex.Match(responseBody, @"href[=][\""]+([^?\""]+)", RegexOptions.Singleline);
                    if (hrefMatch.Success)
                    {
                        // Only url, method and parameter are passed on. The follow-up request
                        // therefore uses Basic auth with no credentials, no ETag and the default
                        // handler.
                        return SendInterfaceRequest(hrefMatch.Groups[1].Value, method, parameter);
                    }
                }
              
                var headers = new Dictionary<string, string>();
                foreach (KeyValuePair<string, IEnumerable<string>> header in httpResponse.Headers)
                {
                    // Repeated header values are joined with "\n". Only httpResponse.Headers is
                    // read, so content headers such as Content-Type are not included.
                    headers[header.Key] = string.Join("\n", header.Value);
                }

                return new WebServiceResponse() { Body = responseBody, HttpCode = (int)httpResponse.StatusCode, Header = headers };
            }
            catch (Exception e)
            {
                LoggingServices.Log(e.ToString(), LoggingServices.LogLevel.Error);
            }

            // Reached only after an exception, so callers must treat null as a failure.
            return null;
        }

        /// <summary>
        /// Sends a HEAD request to the scheme and authority only, dropping path and query, with a
        /// 2000 ms timeout. Only status 200 gives true. Error statuses and timeouts raise
        /// WebException, which is logged and gives false.
        /// </summary>
        public static bool IsUrlReachable(string url)
		{
			Uri uri = new System.Uri(url);
        
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri.Scheme + "://" + uri.Authority);
			request.Timeout = 2000;
			request.Method = "HEAD";
			try
			{
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					if (response.StatusCode == HttpStatusCode.OK)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			catch (WebException)
			{
				LoggingServices.Log("url not reachable " + url);
				return false;

			}
		}
		/// <summary>
		/// ReadJwtToken parses the header and payload without checking signature, lifetime or
		/// issuer. A malformed string gives null.
		/// </summary>
		public static JwtSecurityToken DecodeJwtToken(string token)
		{
			try
			{
				var handler = new JwtSecurityTokenHandler();
				return handler.ReadJwtToken(token);
			}
			catch (Exception)
			{ }
			return null;
		}
	}
}
