/*
 * Tags a message with a code: ("Failed", 3) gives "Failed (error code 3)".
 */
namespace Launcher.Utils
{
    public static class ErrorCodes
    {
        public static string AppendErrorCode(string text, int errorCode)
        {
            return text + " (error code " + errorCode + ")";
        }
    }
}
