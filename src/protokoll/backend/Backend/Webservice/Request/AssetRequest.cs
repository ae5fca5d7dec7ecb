/*
 * Serves frontend assets for requests whose parameters carry a "type". Script, CSS and LESS
 * bundles are built once per instance from manifest files, and a PDF is copied to a temporary file
 * and opened. Requests without "type" are treated as image paths, read through the host's resource
 * loader and kept in a per-URL cache. Any exception while answering is logged and turned into a
 * null response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice.Request;
using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice.Request
{
	public class AssetRequest : IWebserviceRequest
    {
        /// <summary>
        /// Each bundle stays null until it is first requested; after that the same text is
        /// returned, so this instance does not pick up manifest changes.
        /// </summary>
        private string JavaScriptContent { get; set; }

        private string CssContent { get; set; }

        private string LessContent { get; set; }

        /// <summary>
        /// Keyed by the full request URL; entries are added here but never removed.
        /// </summary>
        private Dictionary<string, byte[]> ImageCache { get; set; }

        public AssetRequest()
        {
            this.ImageCache = new Dictionary<string, byte[]>();
        }

        public string GetIdentifier()
        {
            return "asset";
        }

        /// <summary>
        /// Each manifest line is trimmed, read as a file and appended with a newline. If anything
        /// throws, the text gathered so far is returned, so the result is never null and the caller
        /// caches it even when it is empty.
        /// </summary>
        private string GetRessources(string manifestFile)
        {
            string result = "";
            try
            {
                string[] manifest = WebserviceHost.Instance.RessourceLoader.ReadText(manifestFile).Split('\n');
                foreach (string file in manifest)
                {
                    result += WebserviceHost.Instance.RessourceLoader.ReadText(file.Trim()) + "\n";
                }
            }
            catch (Exception ex)
            {
                //ignore...
            }
            return result;
        }

        /// <summary>
        /// Rejects any ".." segment, splitting on either slash, then prefixes "Frontend" without
        /// adding a separator. For example, "/img/a.png" becomes "Frontend/img/a.png", while
        /// "/img/../a.png" throws; ProcessRequest logs that and answers with null.
        /// </summary>
        private static string ToFrontendPath(string relativePath)
        {
            foreach (string segment in relativePath.Split('/', '\\'))
            {
                if (segment == "..")
                {
                    throw new ArgumentException("invalid asset path", nameof(relativePath));
                }
            }
            return "Frontend" + relativePath;
        }

        public IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
        {
            DecodedRequestData requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);
            try
            {
                if (requestData.RequestParameter.ContainsKey("type"))
                {
                    switch (requestData.RequestParameter["type"])
                    {
                        case "js":
                            if (this.JavaScriptContent == null)
                            {
                                this.JavaScriptContent = GetRessources("javascript.files");
                            }
                            return new JavascriptResponse { JavascriptContent = this.JavaScriptContent };
                        case "css":
                            if (this.CssContent == null)
                            {
                                this.CssContent = GetRessources("css.files");
                            }
                            return new CssResponse { CssContent = this.CssContent };
                        case "less":
                            if (this.LessContent == null)
                            {
                                this.LessContent = GetRessources("less.files");
                            }
                            return new CssResponse { CssContent = this.LessContent };
                        case "pdf":
                            string tempFileName = System.IO.Path.ChangeExtension(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()), ".pdf");
                            // A missing "path" parameter throws here and ends in the logged null
                            // response.
                            System.IO.File.WriteAllBytes(tempFileName, WebserviceHost.Instance.RessourceLoader.ReadRessource(ToFrontendPath(requestData.RequestParameter["path"])));
                            System.Diagnostics.Process.Start(tempFileName);
                            break;
                    }
                    // Reached by the pdf case and by unknown types.
                    return null;
                }
                else
                {

                    if (!this.ImageCache.ContainsKey(url))
                    {
                        // For "/request/asset/img/logo.png" the loader receives
                        // "Frontend/img/logo.png".
                        this.ImageCache[url] = WebserviceHost.Instance.RessourceLoader.ReadRessource(ToFrontendPath(url.Replace("/request/asset", "")));
                    }
                    return new ImageResponse { Response = this.ImageCache[url] };
                }
            }
            catch (Exception ex)
            {
                LoggingServices.Log("asset not found " + url + " " + parameterData);
            }

            return null;
        }
    }
}
