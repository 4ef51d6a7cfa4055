using UnityEngine.Events;

namespace Launcher.Utils
{
    public static class Extensions
    {
        public static void SafeInvoke(this UnityAction uAction)
        {
            if (uAction == null)
                return;
            uAction();
        }
    }
}
