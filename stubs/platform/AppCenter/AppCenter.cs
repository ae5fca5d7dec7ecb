// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes
// (Visual Studio App Center SDK). Written from the app's calls, not from the library: only
// AppCenter.Start/SetUserId, Analytics.TrackEvent and Crashes.TrackError, and all they do is write
// an "[appcenter] ..." line to the console. Nothing is sent anywhere.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        // The app secret is not logged, only which services were named.
        public static void Start(string appSecret, params Type[] services)
        {
            Console.WriteLine("[appcenter] start (" + string.Join(", ", (services ?? new Type[0]).Select(s => s.Name)) + ")");
        }

        public static void SetUserId(string userId)
        {
            Console.WriteLine("[appcenter] user id: " + userId);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, Dictionary<string, string> properties)
        {
            var props = properties == null || properties.Count == 0 ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            Console.WriteLine("[appcenter] event: " + name + props);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
            Console.WriteLine("[appcenter] error: " + exception?.GetType().FullName + ": " + exception?.Message);
        }
    }
}
