/*
 * Maps each "persistance" method name onto the matching PersistanceDbServices call and wraps its
 * result in a JSON response. The decoded request is passed through unchanged, except to the
 * current-examiner lookup, which takes no arguments. Unknown names produce a null response, and
 * exceptions from the database calls are not caught here, so they reach the caller.
 */
using lernverlauf.core.Backend.Database;

namespace protokoll.backend.Backend.Webservice.Request
{
	/// <summary>
	/// Holds no state, so one instance can serve every persistance request.
	/// </summary>
	class PersistanceRequest : IWebserviceRequest
	{
		public string GetIdentifier()
		{
			return "persistance";
		}

		public Response.IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
		{
			// Decoding happens once before dispatch, so every case sees the same parsed method
			// name and parameters.
			DecodedRequestData requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);
			// Matching is exact and case-sensitive on the decoded method name, for example
			// "storecandidate" but not "StoreCandidate".
			switch (requestData.RequestedMethod)
			{
				// Every case has the same shape: it calls the service with the request and returns
				// the value as the response payload, with no status code set here.
				case "store":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreData(requestData) };
				case "load":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadData(requestData) };
				case "delete":
					return new Response.JsonResponse { Response = PersistanceDbServices.DeleteData(requestData) };
				case "candidatelist":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadCandidateList(requestData) };
				case "candidate":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadCandidate(requestData) };
				case "storecandidate":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreCandidate(requestData) };
				case "deletecandidate":
					return new Response.JsonResponse { Response = PersistanceDbServices.DeleteCandidate(requestData) };
				case "examinerlist":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadExaminerList(requestData) };
				case "storeexaminer":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreExaminer(requestData) };
				case "deleteexaminer":
					return new Response.JsonResponse { Response = PersistanceDbServices.DeleteExaminer(requestData) };
				case "createelement":
					return new Response.JsonResponse { Response = PersistanceDbServices.CreateElement(requestData) };
				case "editelement":
					return new Response.JsonResponse { Response = PersistanceDbServices.EditElement(requestData) };
				case "deleteelement":
					return new Response.JsonResponse { Response = PersistanceDbServices.DeleteElement(requestData) };
				case "closesession":
					return new Response.JsonResponse { Response = PersistanceDbServices.CloseCurrentSession(requestData) };
				case "storesetting":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreSetting(requestData) };
				case "loadsetting":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadSetting(requestData) };
				case "loadsettings":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadSettings(requestData) };
				// The only case that ignores the request parameters.
				case "currentexaminer":
					return new Response.JsonResponse { Response = PersistanceDbServices.GetCurrentExaminer() };
				case "storestate":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreStateData(requestData) };
				case "storebadrating":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreBadRating(requestData) };
				case "storeadditionaldata":
					return new Response.JsonResponse { Response = PersistanceDbServices.StoreAdditionalData(requestData) };
				// No case checks the request parameters before the call, so the service method
				// alone decides what happens when a value is missing.
				case "closeeducationlevel":
					return new Response.JsonResponse { Response = PersistanceDbServices.CloseCurrentEducationLevel(requestData) };
				case "educationlevelhistory":
					return new Response.JsonResponse { Response = PersistanceDbServices.LoadEducationLevelRatingHistory(requestData) };
				case "finishcandidate":
					return new Response.JsonResponse { Response = PersistanceDbServices.FinishCandidate(requestData) };
				case "reactivatecandidate":
					return new Response.JsonResponse { Response = PersistanceDbServices.ReactivateCandidate(requestData) };
				case "cancelendratings":
					return new Response.JsonResponse { Response = PersistanceDbServices.CancelEndRatings(requestData) };
				case "activation":
					return new Response.JsonResponse { Response = PersistanceDbServices.SetActivation(requestData) };
				case "ratingtaskactivation":
					return new Response.JsonResponse { Response = PersistanceDbServices.SetRatingTaskActivation(requestData) };
				// Unmatched names return null rather than a JSON error object.
				default:
					return null;
			}
		}
	}
}
