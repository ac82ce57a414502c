/*
 * Settings shape read from and written to the JSON config by Newtonsoft.Json. A missing bool key
 * reads as false, and a missing nullable key reads as null.
 */
using Newtonsoft.Json;

namespace pRRO.GlobalConfig
{
    class ConfigModel
    {
        public bool StampScanningIsEnable { get; set; }
        public bool StampsButtonInOrderIsEnable { get; set; }
        public bool StampsButtonInMenuIsEnable { get; set; }
        public bool StampsInDishName { get; set; }
        /// <summary>
        /// Ignore drops these properties from the written JSON while they are null, so a default
        /// file omits them.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string VendorSign { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? SaveChequesAsFiles { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? StampRepeatWarning { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? StampRepeatBan { get; set; }
        /// <summary>
        /// Unlike its neighbours, this property has no Ignore attribute, so it is written as null
        /// when unset.
        /// </summary>
        public bool? LargeOrderNumber { get; set; }
        /// <summary>
        /// Address of the tax service's fiscal server (DFS.DFSconnector).
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TaxServerUrl { get; set; }
    }
}
