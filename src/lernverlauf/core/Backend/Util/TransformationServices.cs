/*
 * Converts between JSON and Candidate or Examiner objects, mostly from decoded webservice request
 * parameters. Each parsing method returns null on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using lernverlauf.core.Backend.Data;

namespace lernverlauf.core.Backend.Util
{
    class TransformationServices
    {
        public static List<Candidate> GetCandidateListFromRequest(DecodedRequestData data)
        {
            try
            {
                // Uses the "candidates" parameter if present, otherwise "body"; if neither exists
                // the lookup throws, which is logged and gives null.
                return JsonConvert.DeserializeObject<List<Candidate>>(data.RequestParameter.ContainsKey("candidates") ? data.RequestParameter["candidates"] : data.RequestParameter["body"]);
            }
            catch (Exception e)
            {
                LoggingServices.Log("error deserializing candidates " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Error);
            }
            return null;
        }

        public static Candidate GetCandidateFromJson(string json)
        {
            try
            {
                // The "Z" in the format is matched as a literal character.
                JsonSerializerSettings settings = new JsonSerializerSettings {
                    DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ" };
                var list = JsonConvert.DeserializeObject<List<Candidate>>(json, settings);
                // Only the first candidate is returned; an empty array makes the index throw,
                // which is caught and gives null.
                return list[0];
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static Candidate GetSingleCandidateFromJson(string json)
        {
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings {
                    DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ" };
                return JsonConvert.DeserializeObject<Candidate>(json, settings);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static Examiner GetExaminerFromRequest(DecodedRequestData data)
        {
            try
            {
                // A missing "examiner" parameter or bad JSON gives null with no log entry.
                return JsonConvert.DeserializeObject<Examiner>(data.RequestParameter["examiner"]);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string CandidateToJson(Candidate candidate)
        {
            // Uses default serializer settings, not the date format used by the parsing methods
            // above.
            return JsonConvert.SerializeObject(candidate);
        }

    }
}
