namespace TimeTracking.Services
{
    /// <summary>
    /// How a work time ended; InProgress (0) while it runs.
    /// </summary>
    public enum FinishStatus
    {
        InProgress = 0,
        FinishByUser,
        FinishByCrash,
        FinishByAppUpdate,
        AutoFinishForBreak = 11
    }
}
