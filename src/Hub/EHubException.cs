namespace CYLAREX.VALRINEX.Hub
{
    /// <summary>
    /// Error codes of the hub.
    /// </summary>
    public enum EHubError
    {
        Argument,
        BadArgument,
        BadRequest,
        InvalidRequestData,
        NotFound,
        AlreadyExisted,
        MissingFile,
        AssetCorrupted,
        ConcurrentEditError,
        MismatchRevision,
    }

    /// <summary>
    /// Exception carrying a hub error code.
    /// </summary>
    public class EHubException : Exception
    {
        public EHubError Error { get; }

        public EHubException(EHubError error, string? message = null)
            : base(message ?? error.ToString())
        {
            Error = error;
        }
    }
}
