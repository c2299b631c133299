namespace SyvaBex.Cloud.REST
{
    /// <summary>
    /// Result codes that the cloud service sends in an error reply ("E:code", then the message).
    /// 0 is no error (see LastError.IsNoError).
    /// </summary>
    public enum CloudResultCode
    {
        UnknownError = 1,
        SecurityError = 2
    }
}
