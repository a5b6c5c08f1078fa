/*
 * Holds the VERSION, REVISION and PARCHE JSON fields as strings when read with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace A3Bridge.Services.A3ERP
{
    public class A3Version
    {
        [JsonProperty("VERSION")]
        public string Version { get; set; }
        [JsonProperty("REVISION")]
        public string Revision { get; set; }
        [JsonProperty("PARCHE")]
        public string Parche { get; set; }
    }
}
