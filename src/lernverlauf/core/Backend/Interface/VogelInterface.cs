/*
 * Works with another Android app that supplies the candidates. The "exportcallback" function loads
 * an export record for the given id, passes it as JSON to the app named by PackageName through an
 * intent, and finishes the current activity. Login, upload checks and initialisation do nothing
 * here. Quit tells that app to quit before ending this process.
 */
using lernverlauf.core.Backend.Database;
using Newtonsoft.Json;
using pfep.android.Backend.Webservice;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using protokoll.backend.Backend.Webservice.Response;
using System;

namespace lernverlauf.core.Backend.Interface
{
    class VogelInterface : IDataInterface
    { 
        private string PackageName => "com.vhv.android.fsmMobileOffice2";
        public void Login(string userName, string password)
        {
            
        }

        public JsonResponse CallInterfaceFunction(DecodedRequestData data)
        {
            switch (data.RequestParameter["function"])
            {
                case "exportcallback":
                    LoggingServices.Log("call intent package = " + PackageName + " candidate = " + data.RequestParameter["id"]);
                    // Errors from loading, the cast or the intent call are logged, and the same
                    // fixed reply is returned.
                    try
                    {
                        var exportCandidate = InterfaceDbServices.GetExportCandidate(data.RequestParameter["id"]);
                        ((AndroidSystemUtilities) WebserviceHost.Instance.SystemUtilities).Activity
                            .CallExportIntent(PackageName, data.RequestParameter["id"],
                                JsonConvert.SerializeObject(exportCandidate));
                        ((AndroidSystemUtilities) WebserviceHost.Instance.SystemUtilities).Activity.Finish();
                        
                        LoggingServices.Log("intent call finished");
                    }
                    catch (Exception e)
                    {
                        LoggingServices.Log("error calling intent " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Error);
                    }

                    break;
            }

            // Every function, known or unknown, gets this fixed German prompt asking the user to
            // select a student in the other app.
            return new JsonResponse()
            {
                Response = "Bitte wählen Sie einen Schüler im Fahrschul-Manager aus."
            };
        }

        public void CheckDataUpload()
        {
        }

        public void InitInterface()
        {
        }

        /// <summary>
        /// Sends the quit intent before the activity finishes, then ends the process with
        /// Environment.Exit(0), so no code after Quit runs.
        /// </summary>
        public void Quit()
        {
            ((AndroidSystemUtilities) WebserviceHost.Instance.SystemUtilities).Activity
                .CallExportIntent(PackageName, "quit", "quit");
            ((AndroidSystemUtilities) WebserviceHost.Instance.SystemUtilities).Activity.Finish();
            WebserviceHost.Instance.SystemUtilities.Quit();
            Environment.Exit(0);

        }
    }
}
