/*
 * A request's answer: body text, MIME type and HTTP status for the reply.
 */
namespace protokoll.backend.Backend.Webservice.Response
{
    public interface IWebserviceResponse
    {
        string GetResponse();

        string GetMimeType();

        int GetHttpResponseCode();
    }
}
