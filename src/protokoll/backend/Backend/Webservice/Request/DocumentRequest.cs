/*
 * Produces documents in two steps. A call naming a document kind builds the PDF bytes, stores them
 * in a static slot shared by every request, and answers JSON true. A later showdocument call
 * returns those stored bytes as a PDF. Only the most recently generated document is kept,
 * whichever client asked for it.
 */
using System;
using protokoll.backend.Backend.Webservice.Response;
using lernverlauf.core.Backend.Document;
using protokoll.backend.Backend.Webservice;
using System.IO;

namespace protokoll.backend.Backend.Webservice.Request
{
    class DocumentRequest : IWebserviceRequest
    {
        private static byte[] CurrentDocument { get; set; }
        public string GetIdentifier()
        {
            return "document";
        }

        public IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
        {
            var requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);

            var filePath = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), ".pdf");

            switch (requestData.RequestedMethod)
            {
                case "dayreport":
                    CurrentDocument = DocumentServices.GenerateDayReport(requestData);
                    break;

                case "overview":
                    CurrentDocument = DocumentServices.GenerateOverview(requestData);
                    break;

                case "shortoverview":
                    CurrentDocument = DocumentServices.GenerateShortOverview(requestData);
                    break;

                case "testdrivetransmission":
                    CurrentDocument = DocumentServices.GenerateTestDriveTransmission(requestData);
                    break;

                case "educationlevel":
                    CurrentDocument = DocumentServices.GenerateEducationLevelRating(requestData);
                    break;
                case "manual":
                    // The manual is read as an embedded resource, not generated. If the resource
                    // is missing, the stored bytes are the path text rather than a PDF.
                    CurrentDocument = WebserviceHost.Instance.RessourceLoader.ReadRessource("Frontend/pdf/begleitheft.pdf");
                    break;
                case "showdocument":
                    // Before any generating call, this returns a response whose bytes are null.
                    return new PdfDocumentResponse { Response = CurrentDocument };
            }

            // Unknown or missing method names also reach this line and return true without
            // changing the stored document.
            return new JsonResponse { Response = true };
        }
    }
}
