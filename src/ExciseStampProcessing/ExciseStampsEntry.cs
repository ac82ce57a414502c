/*
 * Holds one JSON record pairing an item name with lists of barcodes and stamps, read under the
 * JSON keys given in the attributes.
 */
namespace ExciseStampProcessing {
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class ExciseStampsEntry {
        [JsonProperty("Товар")]
        public string ItemName { get; set; }
        [JsonProperty("Штрихкоди")]
        public List<string> Barcodes { get; set; }
        [JsonProperty("Марки")]
        public List<string> ExciseStamps { get; set; }
        /// <summary>
        /// With no JsonProperty, Newtonsoft reads and writes this under the key GuestName.
        /// </summary>
        public string GuestName { get; set; }
    }
}
