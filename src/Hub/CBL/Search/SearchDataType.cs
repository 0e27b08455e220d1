/*
 * Translates a metadata property's MetadataType into the SearchDataType that says how its value is
 * kept in the metadata view. Each of the 26 MetadataType names in the switch maps to its own
 * member, scalars and arrays alike. Any other value raises a BadArgument EHubException, and the
 * nullable overload passes an absent type through as null.
 */
using CYLAREX.VALRINEX.Hub.Models;

namespace CYLAREX.VALRINEX.Hub.CBL.Search
{
    /// <summary>
    /// How a metadata value is stored in the metadata view. ObjectId is a plain string, DAR a
    /// position, DR a range, FAR a fraction; an "A" suffix is the array of that type.
    /// </summary>
    public enum SearchDataType
    {
        /// <summary>
        /// Members have no explicit numbers, so each takes its declaration position (ObjectId is 0,
        /// SizeA is 25); inserting or reordering members changes the numbers of every member after
        /// it.
        /// </summary>
        ObjectId,
        Bool,
        Int,
        Uint,
        Int64,
        Uint64,
        Double,
        Date,
        DAR,
        DR,
        TimeCode,
        FAR,
        Size,
        StringA,
        UintA,
        IntA,
        Uint64A,
        Int64A,
        BoolA,
        DoubleA,
        DateA,
        DARA,
        DRA,
        TimeCodeA,
        FARA,
        SizeA,
    }

    public static class SearchDataTypeExtensions
    {
        /// <summary>
        /// Inside this class the enum has to be written Search.SearchDataType, because the method
        /// name SearchDataType hides the type name in member lookup here.
        /// </summary>
        public static SearchDataType SearchDataType(this MetadataType t)
        {
            // For example, MetadataType.PositionArray gives DARA. A MetadataType member with no
            // arm here, or a cast number with no named member, reaches the discard arm and throws
            // with that value in the message.
            return t switch
            {
                MetadataType.String => Search.SearchDataType.ObjectId,
                MetadataType.Bool => Search.SearchDataType.Bool,
                MetadataType.Int => Search.SearchDataType.Int,
                MetadataType.Uint => Search.SearchDataType.Uint,
                MetadataType.Int64 => Search.SearchDataType.Int64,
                MetadataType.Uint64 => Search.SearchDataType.Uint64,
                MetadataType.Double => Search.SearchDataType.Double,
                MetadataType.Date => Search.SearchDataType.Date,
                MetadataType.Position => Search.SearchDataType.DAR,
                MetadataType.Range => Search.SearchDataType.DR,
                MetadataType.TimeCode => Search.SearchDataType.TimeCode,
                MetadataType.Fraction => Search.SearchDataType.FAR,
                MetadataType.Size => Search.SearchDataType.Size,
                MetadataType.StringArray => Search.SearchDataType.StringA,
                MetadataType.UintArray => Search.SearchDataType.UintA,
                MetadataType.IntArray => Search.SearchDataType.IntA,
                MetadataType.Uint64Array => Search.SearchDataType.Uint64A,
                MetadataType.Int64Array => Search.SearchDataType.Int64A,
                MetadataType.BoolArray => Search.SearchDataType.BoolA,
                MetadataType.DoubleArray => Search.SearchDataType.DoubleA,
                MetadataType.DateArray => Search.SearchDataType.DateA,
                MetadataType.PositionArray => Search.SearchDataType.DARA,
                MetadataType.RangeArray => Search.SearchDataType.DRA,
                MetadataType.TimeCodeArray => Search.SearchDataType.TimeCodeA,
                MetadataType.FractionArray => Search.SearchDataType.FARA,
                MetadataType.SizeArray => Search.SearchDataType.SizeA,
                _ => throw new EHubException(EHubError.BadArgument, $"Unknown metadata type '{t}'."),
            };
        }

        /// <summary>The search data type of a type that may be absent (e.g. a MetadataProperty's type).</summary>
        public static SearchDataType? SearchDataType(this MetadataType? t)
        {
            // A null t gives null without throwing; a non-null one goes through the switch above,
            // so an unknown value still throws.
            return t?.SearchDataType();
        }
    }
}
