/*
 * Holds one column mapping from the request JSON: source column name, target column name and a
 * datatype name.
 */
using Newtonsoft.Json;

namespace ssisGen
{
    class Mapping
    {
        [JsonProperty("src_column_name")]
        public string SrcColumnName { get; set; }

        [JsonProperty("trg_column_name")]
        public string TrgColumnName { get; set; }

        [JsonProperty("datatype")]
        public string Datatype { get; set; }

    }
}
