namespace CYLAREX.VALRINEX.Hub.Services
{
    /// <summary>
    /// The current time from the system clock.
    /// </summary>
    public class DateTimeService : IDateTimeService
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
