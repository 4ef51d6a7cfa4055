/*
 * RGB colours with full alpha, each channel a 0–255 value scaled to Color's 0–1 range.
 */
using UnityEngine;

namespace Launcher.Utils
{
    /// <summary>
    /// Named colours for rich-text log lines, see Extensions.C.
    /// </summary>
    public static class C
    {
        /// <summary>
        /// 139 / 255f is about 0.545; in integers 139 / 255 would be 0, hence the f.
        /// </summary>
        public static readonly Color ForestGreen = new Color(34 / 255f, 139 / 255f, 34 / 255f);
        public static readonly Color Red = new Color(1f, 0f, 0f);
        public static readonly Color Green = new Color(0f, 128 / 255f, 0f);
        public static readonly Color DarkOrange = new Color(1f, 140 / 255f, 0f);
        public static readonly Color HotPink = new Color(1f, 105 / 255f, 180 / 255f);
        public static readonly Color DeepSkyBlue = new Color(0f, 191 / 255f, 1f);
    }
}
