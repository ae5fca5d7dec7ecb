/*
 * Returns, as JSON, the frontend content data for a candidate's examination class.
 */
using System;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice.Request
{
    class FrontendDataRequest : IWebserviceRequest
    {
        public string GetIdentifier()
        {
            return "frontenddata";
        }

        public IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
        {
            var requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);

            // Without candidateId the id is 0; a non-numeric value makes Convert.ToInt32 throw.
            var candidateId = requestData.RequestParameter.ContainsKey("candidateId") ? Convert.ToInt32(requestData.RequestParameter["candidateId"]) : 0;
            // An explicit examinationClass name takes precedence over looking up the candidate's
            // stored class.
            var examinationClass = requestData.RequestParameter.ContainsKey("examinationClass") ? ContentDbServices.GetExaminationClassIdFromName(requestData.RequestParameter["examinationClass"]) :
                CandidateDataLoadDbServices.LoadCandidateClassId(candidateId);

            var jsonResponse = new JsonResponse
            {
                Response = ContentDbServices.GetFrontendContentData(requestData.RequestParameter.ContainsKey("reload"), examinationClass, candidateId)
            };

            return jsonResponse;
        }
    }
}
