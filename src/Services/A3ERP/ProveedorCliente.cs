/*
 * Plain data holder that Newtonsoft.Json reads from or writes to JSON objects with these seven
 * string keys.
 */
using Newtonsoft.Json;

namespace A3Bridge.Services.A3ERP
{
    public class ProveedorCliente
    {
        /// <summary>
        /// Each attribute fixes the JSON key, so renaming a property leaves the serialized name
        /// unchanged.
        /// </summary>
        [JsonProperty("CODPRO")]
        public string CODPRO { get; set; }
        [JsonProperty("NOMPRO")]
        public string NOMPRO { get; set; }
        [JsonProperty("NIFPRO")]
        public string NIFPRO { get; set; }
        [JsonProperty("CODCLI")]
        public string CODCLI { get; set; }
        [JsonProperty("NOMCLI")]
        public string NOMCLI { get; set; }
        [JsonProperty("NIFCLI")]
        public string NIFCLI { get; set; }
        [JsonProperty("GENERICO")]
        public string GENERICO { get; set; }

    }



}
