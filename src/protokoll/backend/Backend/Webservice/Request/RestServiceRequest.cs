/*
 * Handles the "service" endpoint. Examiner storage and candidate import take request bodies,
 * export returns filtered candidate lists, and delete removes one candidate or all of them. Each
 * branch also checks the HTTP verb, and a mismatch or unknown method falls through to a null
 * response. Write operations ask the platform utilities to show the start page after succeeding,
 * and failures become JSON responses with status 500.
 */
using lernverlauf.core.Backend.Database;
using lernverlauf.core.Backend.Util;
using protokoll.backend.Backend.Webservice.Response;
using System;
using System.Linq;

namespace protokoll.backend.Backend.Webservice.Request
{
	class RestServiceRequest : IWebserviceRequest
	{
		public string GetIdentifier()
		{
			return "service";
		}

		public IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
		{
			DecodedRequestData requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);
			switch (requestData.RequestedMethod)
			{
				case "examiner":
					if (requestMethod == "POST" || requestMethod == "PUT")
					{
						var examiner = TransformationServices.GetExaminerFromRequest(requestData);
						// A request that cannot be turned into an examiner gets a 500 response,
						// with nothing stored and no page change.
						if (examiner == null)
						{
							var errorResponse = new JsonResponse { Response = null, HttpResponseCode = 500 };
							return errorResponse;
						}
						var result = InterfaceDbServices.StoreExaminer(examiner);
						WebserviceHost.Instance.SystemUtilities.ShowStartPage();
						var response = new JsonResponse { Response = result, HttpResponseCode = 201 };
						return response;
					}
					break;
				case "import":
					if (requestMethod == "POST")
					{
						var candidateList = TransformationServices.GetCandidateListFromRequest(requestData);
						if (candidateList == null)
						{
							var errorResponse = new JsonResponse() { Response = null, HttpResponseCode = 500 };
							return errorResponse;
						}
						var result = InterfaceDbServices.ImportCandidates(candidateList);
						WebserviceHost.Instance.SystemUtilities.ShowStartPage();
						var response = new JsonResponse { Response = result, HttpResponseCode = 201 };
						return response;
					}
					break;
				case "export":
					if (requestMethod == "GET")
					{
						var candidateList = InterfaceDbServices.GetExportCandidateList();
						if (requestData.RequestParameter.ContainsKey("lastupdate"))
						{
							// Keeps candidates updated at or after the given time. The parameter
							// is parsed again for each candidate, and an unparsable value throws
							// out of this method uncaught.
							candidateList = candidateList.Where(x => x.LastUpdate.CompareTo(DateTime.Parse(requestData.RequestParameter["lastupdate"])) >= 0).ToList();
						}
						if (requestData.RequestParameter.ContainsKey("idents"))
						{
							// Identifiers are compared exactly, so "a,b" selects a and b, but "a,
							// b" looks for " b" with a leading space.
							var desiredCandidates = requestData.RequestParameter["idents"].Split(',').ToList();
							candidateList = candidateList.Where(x => desiredCandidates.Contains(x.Identifier)).ToList();
						}
						// Only the presence of the key matters. Each session of each remaining
						// candidate gets its generated day report as Base64; this runs after
						// filtering, so only exported candidates are rendered.
						if (requestData.RequestParameter.ContainsKey("createsessiondocuments"))
						{
							candidateList.ForEach(delegate (lernverlauf.core.Backend.Data.Candidate candidate) {
								candidate.Sessions.ForEach(delegate (lernverlauf.core.Backend.Data.CandidateSession session) {
									session.SessionDocument = Convert.ToBase64String(lernverlauf.core.Backend.Document.ImprovedDayReportDocument.GenerateDocument(candidate.Id, session.Id));
								});
							});
						}
						var response = new JsonResponse { Response = candidateList, HttpResponseCode = 200 };
						return response;
					}
					break;
				case "delete":
					if (requestMethod == "DELETE" || requestMethod == "POST")
					{
						try
						{
							var result = true;
							if (requestData.RequestParameter.ContainsKey("deleteall"))
							{
								result = CandidateDataSaveDbServices.DeleteAllCandidates();
							}
							else
							{
								// A missing or non-numeric "id" throws and is answered by the 500
								// branch below.
								result = CandidateDataSaveDbServices.DeleteCandidate(Convert.ToInt32(requestData.RequestParameter["id"]));
							}
							WebserviceHost.Instance.SystemUtilities.ShowStartPage();
							var response = new JsonResponse { Response = result, HttpResponseCode = 200 };
							return response;
						}
						catch (Exception)
						{
							var errorResponse = new JsonResponse { Response = null, HttpResponseCode = 500 };
							return errorResponse;
						}
					}
					break;
			}
			return null;
		}
	}
}
