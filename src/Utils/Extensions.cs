/*
 * String and UnityAction helpers: null-safe invoke and Unity rich-text wrappers.
 */
using UnityEngine;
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

        /// <summary>
        /// Alpha is dropped, so Color.red gives &lt;color=#FF0000&gt;text&lt;/color&gt;.
        /// </summary>
        public static string C(this string text, Color color)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        public static string B(this string text)
        {
            return "<b>" + text + "</b>";
        }
    }
}
