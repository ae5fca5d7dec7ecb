/*
 * Runs the app's HTTP server. StartListening, which needs RequestTypes set beforehand, makes one
 * instance of each concrete IWebserviceRequest type from RequestNamespace or RequestTypes and keys
 * it by GetIdentifier. It then starts an HttpListener on HttpPort and a background thread that
 * accepts connections. Each connection is answered on the thread pool, so one shared request
 * instance may serve several calls at once. Exceptions while answering are logged and become a
 * 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice
{
    /// <summary>
    /// The web server inside the app. "/request/&lt;identifier&gt;/..." goes to the request class
    /// whose GetIdentifier() matches; every other path is read from the resource loader below
    /// "Frontend".
    /// </summary>
    public class WebserviceHost
    {
        /// <summary>
        /// Matched against Type.Namespace for equality, so types in nested namespaces are not
        /// picked up.
        /// </summary>
        public const string RequestNamespace = "protokoll.backend.Backend.Webservice.Request";

        public static WebserviceHost Instance { get; private set; }

        public static int HttpPort = 8001;

        public IResourceLoader RessourceLoader { get; private set; }

        public ISystemUtilities SystemUtilities { get; private set; }

        public List<Type> RequestTypes { get; set; }

        private Dictionary<string, IWebserviceRequest> Requests { get; set; }

        private HttpListener Listener { get; set; }

        public WebserviceHost(IResourceLoader ressourceLoader, ISystemUtilities systemUtilities)
        {
            RessourceLoader = ressourceLoader;
            SystemUtilities = systemUtilities;
            Instance = this;
        }

        public void StartListening()
        {
            var types = typeof(WebserviceHost).Assembly.GetTypes().Where(t => t.Namespace == RequestNamespace).ToList();
            // A RequestTypes entry that the namespace scan also found is instantiated twice.
            types.AddRange(RequestTypes ?? new List<Type>());

            Requests = new Dictionary<string, IWebserviceRequest>();
            foreach (var type in types.Where(t => typeof(IWebserviceRequest).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            {
                // true allows a non-public parameterless constructor; a type without one makes
                // StartListening throw before the listener starts.
                var request = (IWebserviceRequest)Activator.CreateInstance(type, true);
                // Of two types with one identifier, only the later stays reachable, and no error
                // is raised.
                Requests[request.GetIdentifier()] = request;
            }

            Listener = new HttpListener();
            Listener.Prefixes.Add("http://*:" + HttpPort + "/");
            Listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "webservice" }.Start();
            LoggingServices.Log("webservice listening on http://127.0.0.1:" + HttpPort + "/");
        }

        private void Listen()
        {
            while (Listener.IsListening)
            {
                var context = Listener.GetContext();
                // The loop goes back to GetContext at once, so a slow request does not hold up the
                // others.
                Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var rawUrl = context.Request.RawUrl;
            try
            {
                // For "/request/login/x?y=1" the frames are "", "request", "login", "x", so
                // frames[2] is the identifier; "/request" alone has two frames and is looked up as
                // a file.
                var frames = rawUrl.Split('?')[0].Split('/');
                if (frames.Length > 2 && frames[1] == "request")
                {
                    if (!Requests.ContainsKey(frames[2]))
                    {
                        Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("unknown request " + frames[2]));
                        return;
                    }
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var response = Requests[frames[2]].ProcessRequest(rawUrl, body, context.Request.HttpMethod);
                    if (response == null)
                    {
                        Reply(context, 204, "text/plain", new byte[0]);
                        return;
                    }
                    // Image and PDF responses send their bytes as they are; any other text is
                    // encoded as UTF-8, and null as an empty body.
                    var data = response is ImageResponse image ? image.Response
                        : response is PdfDocumentResponse pdf ? pdf.Response
                        : Encoding.UTF8.GetBytes(response.GetResponse() ?? "");
                    data = data ?? new byte[0];
                    Reply(context, response.GetHttpResponseCode(), response.GetMimeType(), data);
                    return;
                }

                // Escapes are decoded before the ".." test, so "/%2E%2E/x" is refused too;
                // "/app/a%20b.js" becomes "/app/a b.js" and is read as "Frontend/app/a b.js".
                var path = Uri.UnescapeDataString(rawUrl.Split('?')[0]);
                var content = path.Split('/').Contains("..") ? null : RessourceLoader.ReadRessource("Frontend" + path);
                // the resource loaders answer a missing file with the bytes of its own path
                if (content == null || content.SequenceEqual(Encoding.Default.GetBytes("Frontend" + path)))
                {
                    Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found " + path));
                    return;
                }
                Reply(context, 200, GetMimeType(path), content);
            }
            catch (Exception e)
            {
                LoggingServices.Log("error processing " + rawUrl + " " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Error);
                // Reply can fail again here, for instance when the client has gone; that failure
                // is dropped.
                try
                {
                    Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Reply(HttpListenerContext context, int code, string mimeType, byte[] data)
        {
            context.Response.StatusCode = code;
            context.Response.ContentType = mimeType.StartsWith("text/") || mimeType.EndsWith("json") ? mimeType + "; charset=utf-8" : mimeType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private static string GetMimeType(string path)
        {
            // Only these extensions are known: ".htm", ".jpeg" or a path ending in "/" (empty
            // extension) all give application/octet-stream.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".pdf": return "application/pdf";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }
    }
}
