namespace CYLAREX.VALRINEX.Hub.Models
{
    /// <summary>
    /// Schema of one metadata key.
    /// </summary>
    public class MetadataSchema
    {
        public string? key { get; set; }
        public MetadataType type { get; set; }
        public List<string>? choices { get; set; }
        public int? decimalPlaces { get; set; }
        public string? linkedPropertyKey { get; set; }
        public bool? isFullTextIndexed { get; set; }
        public bool? isOnlyExactMatch { get; set; }
        public bool? isTagIndexed { get; set; }
        public bool? isFirstElementSearchable { get; set; }
        /// <summary>Set on the schemas that come from the custom schema document.</summary>
        public bool? isCustom { get; set; }

        /// <summary>
        /// The schema of one element of an array key.
        /// </summary>
        public MetadataSchema CloneForArrayElement()
        {
            var clone = (MetadataSchema)MemberwiseClone();
            if (type.IsArray())
            {
                clone.type = Enum.Parse<MetadataType>(type.ToString()[..^"Array".Length]);
            }
            clone.isFirstElementSearchable = null;
            return clone;
        }
    }

    public static class MetadataTypeExtensions
    {
        /// <summary>
        /// Whether values of the type are arrays (the types named "...Array").
        /// </summary>
        public static bool IsArray(this MetadataType type)
        {
            return type.ToString().EndsWith("Array", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The stored document of custom metadata schemas.
    /// </summary>
    public class MetadataSchemaDocument : IDocument
    {
        public string? id { get; set; }
        public string? rev { get; set; }
        public DateTime? created { get; set; }
        public DateTime? modified { get; set; }
        public List<MetadataSchema> schemas { get; set; } = [];
    }

    public class MetadataSchemaList
    {
        /// <summary>Revision of the custom schema document.</summary>
        public string? rev { get; set; }
        public List<MetadataSchema> schemas { get; set; } = [];
    }

    /// <summary>
    /// One change to the custom schemas: "add", "replace" or "remove" of the schema of a key.
    /// </summary>
    public class MetadataSchemaPatch
    {
        public string op { get; set; } = "add";
        public string? key { get; set; }
        public MetadataSchema? value { get; set; }
    }

    public class MetadataSchemaArrayPatchRequest
    {
        public string? rev { get; set; }
        public List<MetadataSchemaPatch>? patches { get; set; }
    }
}
