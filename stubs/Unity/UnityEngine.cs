// Stand-in for the parts of the Unity engine (UnityEngine) that the launcher calls, so that its scripts
// run as a plain .NET program: the player's frame loop, coroutines, logging, application paths, input,
// screen and textures. It is not Unity: nothing is rendered, and input comes from the host program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Component
    {
        public string name;
    }

    public sealed class Coroutine
    {
    }

    public class AsyncOperation
    {
        private readonly Func<bool> isDoneCheck;

        public AsyncOperation(Func<bool> isDoneCheck)
        {
            this.isDoneCheck = isDoneCheck;
        }

        public bool isDone => isDoneCheck();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            FrameLoop.StartCoroutine(routine);
            return new Coroutine();
        }
    }

    /// <summary>
    /// The player's loop: Awake on every object in order, then each frame Start (once) and Update on every
    /// object, then the coroutines; after the frame in which Application.Quit is called, OnApplicationQuit.
    /// An exception from one of them is logged, as Unity does, and the loop goes on.
    /// </summary>
    public static class FrameLoop
    {
        private static readonly List<IEnumerator> s_coroutines = new List<IEnumerator>();

        public static void Run(IList<MonoBehaviour> scene, Action eachFrame)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.Delete(Application.consoleLogPath);

            Call(scene, "Awake");
            Call(scene, "Start");
            do
            {
                Call(scene, "Update");
                foreach (var routine in s_coroutines.ToArray())
                {
                    // Only an AsyncOperation holds a coroutine back here. Unity waits on
                    // WaitForSeconds or on a nested IEnumerator, but here any other yielded value
                    // lets the coroutine resume on the next frame.
                    if (routine.Current is AsyncOperation operation && !operation.isDone)
                        continue;
                    if (!Step(routine))
                        s_coroutines.Remove(routine);
                }
                eachFrame();
                Thread.Sleep(16);
            } while (!Application.quitRequested);
            Call(scene, "OnApplicationQuit");
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (Step(routine))
                s_coroutines.Add(routine);
        }

        private static bool Step(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        private static void Call(IList<MonoBehaviour> scene, string message)
        {
            foreach (var behaviour in scene)
            {
                try
                {
                    behaviour.GetType()
                        .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }
    }

    public static class Debug
    {
        private static readonly object s_lock = new object();

        public static void Log(object message) => Write(message);

        public static void LogWarning(object message) => Write("Warning: " + message);

        public static void LogError(object message) => Write("Error: " + message);

        public static void LogException(Exception exception) => Write("Exception: " + exception);

        public static void LogFormat(string format, params object[] args) => Write(string.Format(format, args));

        private static void Write(object message)
        {
            lock (s_lock)
            {
                Console.WriteLine(message);
                File.AppendAllText(Application.consoleLogPath, message + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// The working directory plays the launcher's install folder; the other folders lie under it.
    /// </summary>
    public static class Application
    {
        internal static volatile bool quitRequested;

        public static bool isEditor => false;

        public static string dataPath => Folder("Launcher_Data");

        public static string persistentDataPath => Folder("PersistentData");

        public static string temporaryCachePath => Folder(Path.Combine("Temp", "Company", "Launcher"));

        public static string consoleLogPath => Path.Combine(Folder("Logs"), "Player.log");

        public static SystemLanguage systemLanguage =>
            Enum.TryParse(CultureInfo.CurrentUICulture.EnglishName.Split(' ')[0], out SystemLanguage language)
                ? language
                : SystemLanguage.Unknown;

        public static void Quit()
        {
            quitRequested = true;
        }

        private static string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), name)).FullName;
        }
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English,
        Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian,
        Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian,
        Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified,
        ChineseTraditional, Unknown
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        }

        private static int Byte(float value) => (int) Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }

    public enum KeyCode
    {
        LeftShift,
        LeftAlt
    }

    /// <summary>
    /// Keys are held and released by the host program through SetKey.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
                s_held.Add(key);
            else
                s_held.Remove(key);
            Console.WriteLine($"[Input] {key} {(held ? "held" : "released")}");
        }
    }

    /// <summary>
    /// A screen at the 96 DPI that Windows counts as 100%.
    /// </summary>
    public static class Screen
    {
        public static float dpi => 96f;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Console.WriteLine($"[Screen] {width}x{height}{(fullscreen ? " fullscreen" : string.Empty)}");
        }
    }

    /// <summary>
    /// Keeps a PNG's size; nothing is decoded or drawn.
    /// </summary>
    public class Texture2D
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>
        /// Only PNG data loads here, unlike Unity, whose LoadImage also takes JPG. The size is read
        /// from the header, and nothing is decoded.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
}
