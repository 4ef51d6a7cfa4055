/*
 * Three download modes; Normal is the default value, 0.
 */
namespace Launcher.Utils
{
    public enum DownloadMode
    {
        Normal,
        Test,
        NoCdn
    }
}
