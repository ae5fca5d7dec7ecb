using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using protokoll.backend.Backend.Webservice.Response;

namespace lernverlauf.core.Backend.Interface
{
    /// <summary>
    /// The default interface (profile "sylevex").
    /// </summary>
    class SylevexInterface : IDataInterface
    {
        public JsonResponse CallInterfaceFunction(DecodedRequestData data)
        {
            LoggingServices.Log("interface function not available " + (data.RequestParameter.ContainsKey("function") ? data.RequestParameter["function"] : ""));
            return new JsonResponse() { Response = false, HttpResponseCode = 501 };
        }

        public void Login(string userName, string password)
        {
        }

        public void Quit()
        {
            WebserviceHost.Instance.SystemUtilities.Quit();
        }

        public void InitInterface()
        {
        }

        public void CheckDataUpload()
        {
        }
    }
}
