namespace CYLAREX.VALRINEX.Hub.Search
{
    /// <summary>
    /// The search schema helper as AddCouchbaseLite registers it.
    /// </summary>
    public interface ISearchDataSchemaHelper
    {
    }
}
