/*
 * Declares an empty FeedbackServices class whose only member is a parameterless constructor with
 * no body.
 */
using Xamarin.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO.Compression;
using protokoll.backend.Backend.Util;

using Microsoft.AppCenter.Crashes;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;

namespace lernverlauf.core.Backend.Util
{
    class FeedbackServices
    {
        public FeedbackServices()
        {
        }
    }
}
