namespace Launcher.Utils
{
    /// <summary>
    /// The default value, 0, means the download has not started yet.
    /// </summary>
    public enum DownloadState
    {
        InProgress = 1,
        Success,
        Error
    }
}
