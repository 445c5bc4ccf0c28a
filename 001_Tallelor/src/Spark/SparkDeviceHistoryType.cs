namespace Tallelor.Spark
{
    //Should always match the db values. No guarantees if this changes in the database
    public enum SparkDeviceHistoryType
    {
        /// <summary>
        /// None at zero stands for an unset history entry.
        /// </summary>
        None = 0,
        ReleaseDownloaded = 1,
        ReleaseInstallBegin = 2,
        ReleaseInstallCompleted = 3,
        ReleaseInstallFailed = 4,
    }
}
