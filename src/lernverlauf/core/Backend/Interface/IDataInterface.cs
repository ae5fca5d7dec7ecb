/*
 * Contract for a data interface: answer a decoded request with a JSON response, log in, quit,
 * initialise and start the upload checks.
 */
using protokoll.backend.Backend.Webservice;
using protokoll.backend.Backend.Webservice.Response;

namespace lernverlauf.core.Backend.Interface
{
    public interface IDataInterface
    {
        JsonResponse CallInterfaceFunction(DecodedRequestData data);

        void Login(string userName, string password);

        void Quit();

        void InitInterface();

        void CheckDataUpload();
    }
}
