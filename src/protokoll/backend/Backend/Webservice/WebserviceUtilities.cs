/*
 * Turns a request URL and body into a DecodedRequestData. The path gives the service and method
 * names, and the query and posted data are merged into one parameter map.
 */
using System.Collections.Generic;
using System.Web;
using System;

namespace protokoll.backend.Backend.Webservice
{
    public class WebserviceUtilities
    {
        public static Dictionary<string, string> DeserializeParameterData(string parameterData)
        {
            var parametersMap = new Dictionary<string, string>();

            try
            {
                // A null input throws here, and the catch then returns the empty map. Query
                // parameters come first, so a posted key with the same name overwrites them.
                var parameterKeyValuePairs = parameterData.Split('&');

                foreach (var keyValuePair in parameterKeyValuePairs)
                {
                    //if keyValuePair contains a "=" sign and doesn't start with curly brackets it is a k,v pair
                    if (keyValuePair.Contains("=") && !keyValuePair.StartsWith("{") && !keyValuePair.StartsWith("["))
                    {
                        // The key is taken raw up to the first =, and only the value is
                        // URL-decoded: a=x%20y gives key a with value x y.
                        parametersMap[keyValuePair.Substring(0, keyValuePair.IndexOf("="))] = HttpUtility.UrlDecode(keyValuePair.Substring(keyValuePair.IndexOf("=") + 1));
                    }
                    else //else it is a JSON
                    {
                        // A JSON body is stored both as a key and under body. An empty piece, such
                        // as the one left by a trailing & with no post data, also lands here.
                        parametersMap[keyValuePair] = "";
                        parametersMap["body"] = keyValuePair;
                    }
                }
            }
            catch (Exception)
            {
            }


            return parametersMap;
        }

        public static DecodedRequestData DecodeRequestData(string rawUrl, string postParameterData)
        {
            var url = rawUrl.Contains("?") ? rawUrl.Substring(0, rawUrl.IndexOf("?")) : rawUrl;
            var parameterData = rawUrl.Contains("?") ? rawUrl.Substring(rawUrl.IndexOf("?") + 1) + "&" + postParameterData : postParameterData;

            //split request url and get method frame
            var urlFrames = url.Split('/');

            string requestIdentifier = null;
            string requestMethod = null;

            // Frame 0 is the empty text before the leading slash, so /service/document/overview
            // gives identifier document and method overview.
            if (urlFrames.Length > 2)
            {
                requestIdentifier = urlFrames[2];
            }

            if (urlFrames.Length > 3)
            {
                requestMethod = urlFrames[3];
            }

            var requestData = new DecodedRequestData
            {
                RequestParameter = DeserializeParameterData(parameterData),
                RequestIdentifier = requestIdentifier,
                RequestedMethod = requestMethod
            };

            return requestData;
        }
    }
}
