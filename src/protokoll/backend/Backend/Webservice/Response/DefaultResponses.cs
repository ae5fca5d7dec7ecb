/*
 * Defines the response types the webservice can return, each giving a body string, a MIME type and
 * an HTTP status code. Binary content travels as a Latin1 string, because that encoding maps each
 * byte 0–255 to exactly one character and back. Only JsonResponse lets the status code be chosen;
 * the others always answer 200.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace protokoll.backend.Backend.Webservice.Response
{
    public class CssResponse : IWebserviceResponse
    {
        public string CssContent { get; set; }

        public string GetResponse()
        {
            return CssContent;
        }

        public string GetMimeType()
        {
            return "text/css";
        }

        public int GetHttpResponseCode()
        {
            return 200;
        }
    }

    public class GridResponse : IWebserviceResponse
    {
        public IList ListData { get; set; }

        public string GetResponse()
        {
            // Presents the whole list as a single page. For example, 7 items give total 7, page 1,
            // pages 1.
            var responseObject = new Dictionary<string, object> {
                { "rows", ListData },
                { "total", ListData.Count},
                { "page", 1},
                { "pages", 1}
            };

            var response = JsonConvert.SerializeObject(responseObject);

            return response;

        }

        public string GetMimeType()
        {
            return "application/json";
        }

        public int GetHttpResponseCode()
        {
            return 200;
        }
    }

    public class ImageResponse : IWebserviceResponse
    {
        public byte[] Response { get; set; }

        public string GetResponse()
        {
            return System.Text.Encoding.Latin1.GetString(Response);
        }

        public string GetMimeType()
        {
            return "image/jpeg";
        }

        public int GetHttpResponseCode()
        {
            return 200;
        }
    }

    public class JavascriptResponse : IWebserviceResponse
    {
        public string JavascriptContent { get; set; }

        public string GetResponse()
        {
            return JavascriptContent;
        }

        public string GetMimeType()
        {
            return "text/javascript";
        }

        public int GetHttpResponseCode()
        {
            return 200;
        }
    }

    public class JsonResponse : IWebserviceResponse
    {
        public object Response { get; set; }
        public int HttpResponseCode { get; set; }

        public string GetResponse()
        {
            // Serializes any object with Json.NET defaults; for example, the boolean true becomes
            // the text true.
            return JsonConvert.SerializeObject(Response);
        }

        public string GetMimeType()
        {
            return "application/json";
        }

        public int GetHttpResponseCode()
        {
            // The property defaults to 0, so 0 means unset: an unset code gives 200, while 404
            // stays 404.
            return HttpResponseCode == 0 ? 200 : HttpResponseCode;
        }
    }

    public class PdfDocumentResponse : IWebserviceResponse
    {

        public byte[] Response { get; set; }

        public string GetResponse()
        {
            // Uses the same byte-to-character mapping as ImageResponse, so the string holds
            // exactly one character per PDF byte.
            return System.Text.Encoding.Latin1.GetString(Response);
        }

        public string GetMimeType()
        {
            return "application/pdf";
        }

        public int GetHttpResponseCode()
        {
            return 200;
        }
    }

    internal class TestResponse : IWebserviceResponse
    {
        public string Result { get; set; }

        public string GetResponse()
        {
            // Always returns the fixed text, whatever Result holds.
            return "Anfrage verarbeitet";
        }

        public string GetMimeType()
        {
            return "application/json";
        }

        public int GetHttpResponseCode()
        {
            return 200;
        }
    }
}
