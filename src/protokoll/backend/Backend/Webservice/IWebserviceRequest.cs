using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice
{
    public interface IWebserviceRequest
    {
        string GetIdentifier();

        /// <summary>
        /// url is the raw request URL with its query string, parameterData the request body and
        /// requestMethod the HTTP method ("GET", "POST", "PUT", "DELETE", "OPTIONS").
        /// </summary>
        IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod);
    }
}
