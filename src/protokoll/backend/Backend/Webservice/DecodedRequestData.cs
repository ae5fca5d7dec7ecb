/*
 * Holds what DecodeRequestData produces: the second and third URL path segments and the merged
 * parameters.
 */
using System.Collections.Generic;

namespace protokoll.backend.Backend.Webservice
{
    public class DecodedRequestData
    {
        public string RequestIdentifier { get; set; }
        public string RequestedMethod { get; set; }
        public Dictionary<string, string> RequestParameter { get; set; }
    }
}
