/*
 * Carries a client's IP, port, name, version and tick count as plain settable properties.
 */
namespace lernverlauf.core.Backend.Data
{
    public class BroadCastInformation
    {
        public string ClientIp { get; set; }

        public string ClientName { get; set; }

        public string ClientVersion { get; set; }

        public int ClientPort { get; set; }

        public int ClientTicks { get; set; }
    }
}
