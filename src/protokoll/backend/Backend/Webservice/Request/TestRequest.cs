/*
 * Answers every "test" request with a new TestResponse, ignoring the URL, parameters and HTTP
 * method.
 */
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice.Request
{
	class TestRequest : IWebserviceRequest
    {
        /// <summary>
        /// Not read or set anywhere in this class.
        /// </summary>
        public string Parameter { get; set; }

        public string GetIdentifier()
        {
            return "test";
        }

        public Response.IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
        {
            return new TestResponse();
        }
    }
}
