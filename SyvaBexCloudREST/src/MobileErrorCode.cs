namespace SyvaBex.Cloud.REST
{
    /// <summary>
    /// Errors that the client finds by itself. They are numbered from 1000 on, so that a LastError,
    /// which carries only the number, never mistakes one for a CloudResultCode.
    /// </summary>
    public enum MobileErrorCode
    {
        UnknownError = 1000,
        UserNameMissing = 1001,
        DownloadTimeout = 1002,
        DownloadFailed = 1003,
        CurrentStationOrDatabaseMissing = 1004
    }
}
