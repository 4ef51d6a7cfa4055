using UnityEngine;

namespace Launcher.GUI
{
    /// <summary>
    /// Sizes the launcher's window for the screen's DPI.
    /// </summary>
    public class BorderlessWindow : MonoBehaviour
    {
        [SerializeField] private int width = 800;
        [SerializeField] private int height = 500;

        /// <summary>
        /// The screen's DPI against the 96 DPI the window size is given for; 1 when the DPI is unknown.
        /// </summary>
        public float DpiMod => Screen.dpi > 0 ? Screen.dpi / 96f : 1f;

        public string WindowResolution => ScaledWidth + "x" + ScaledHeight;

        private int ScaledWidth => (int) (width * DpiMod);
        private int ScaledHeight => (int) (height * DpiMod);

        private void Awake()
        {
            Screen.SetResolution(ScaledWidth, ScaledHeight, false);
        }
    }
}
