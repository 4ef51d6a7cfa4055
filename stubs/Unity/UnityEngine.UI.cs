// Stand-in for Unity's UnityEngine.UI widgets that the launcher's scene holds. They keep their state and
// print each change to standard output, "[name] value", so that a person can read the screen.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Component
    {
        private bool isInteractable = true;

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public bool interactable
        {
            get => isInteractable;
            set
            {
                if (isInteractable != value)
                    Console.WriteLine($"[{name}] {(value ? "enabled" : "disabled")}");
                isInteractable = value;
            }
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class Text : Component
    {
        private string shown = string.Empty;

        public Color color { get; set; } = Color.white;

        public string text
        {
            get => shown;
            set
            {
                if (shown != value)
                    Console.WriteLine($"[{name}] {value}");
                shown = value;
            }
        }
    }

    public class Image : Component
    {
        private float amount;

        /// <summary>
        /// Printed when the whole percent changes.
        /// </summary>
        public float fillAmount
        {
            get => amount;
            set
            {
                if ((int) (amount * 100) != (int) (value * 100))
                    Console.WriteLine($"[{name}] {(int) (value * 100)}%");
                amount = value;
            }
        }
    }

    public class RawImage : Component
    {
        private Texture2D shown;

        public Texture2D texture
        {
            get => shown;
            set
            {
                Console.WriteLine($"[{name}] {value.width}x{value.height} texture");
                shown = value;
            }
        }
    }
}
