/*
 * Describes one load request as deserialized from JSON: the flat file's qualifier, field delimiter
 * and row separator, its file name and path, and the list of column mappings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace ssisGen
{
    class RequestMetadata
    {
        [JsonProperty("field_qualifier")]
        public string FieldQualifier { get; set; }

        [JsonProperty("field_delimiter")]
        public string FieldDelimiter { get; set; }

        [JsonProperty("row_separator")]
        public string RowSeparator { get; set; }

        [JsonProperty("file_name")]
        public string FileName { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        [JsonProperty("mappings")]
        public List<Mapping> Mappings { get; set; }
        /// <summary>
        /// Builds a multi-line console summary of the delimiters and mappings; file name and path
        /// are left out, and null Mappings prints a placeholder instead of failing.
        /// </summary>
        public override string ToString()
        {
            // Each mapping yields a source line, a target line with its datatype, then a blank
            // line.
            string mappings = Mappings != null
                ? string.Join("\n", Mappings.Select(m => $" src: {m.SrcColumnName}\n trg: {m.TrgColumnName} ({m.Datatype})\n\n"))
                : "  (no mappings)";


            return $"FieldQualifier: {FieldQualifier}\n" +
                   $"FieldDelimiter: {FieldDelimiter}\n" +
                   $"RowSeparator: {RowSeparator}\n" +
                   $"Mappings:\n{mappings}";
        }   

    }
}
