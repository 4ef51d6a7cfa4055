// The start: does the Unity player's part for the launcher's scene and no more. It builds the scene's
// objects, sets their serialized fields as the scene does, hooks the exit button to Storyline.QuitLauncher
// and runs the frame loop. Standard input: an empty line presses the exit button (ignored while it is
// not interactable); the line "shift+alt" holds or releases Left Shift and Left Alt.
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Launcher;
using Launcher.Data;
using Launcher.GUI;
using Launcher.Utils;
using UnityEngine;
using UnityEngine.UI;

var launcherVersion = new LauncherVersion();
var dispatcher = new Dispatcher();
var downloader = new Downloader();
var executor = new Executor();
var borderlessWindow = new BorderlessWindow();
var feedbackAssistant = new FeedbackAssistant();
var storyline = new Storyline();
var exitButton = new Button { name = "ExitButton" };

SetFields(launcherVersion, ("majorVersion", 1), ("minorVersion", 4), ("patchVersion", 0), ("versionText", Label("Version")));
SetFields(feedbackAssistant,
    ("statusText", Label("Status")),
    ("downloadSpeedText", Label("DownloadSpeed")),
    ("extractionProgressText", Label("ExtractionProgress")),
    ("moduleTitleText", Label("ModuleTitle")),
    ("moduleDescriptionText", Label("ModuleDescription")),
    ("progressBar", new Image { name = "ProgressBar" }),
    ("moduleIcon", new RawImage { name = "ModuleIcon" }),
    ("dispatcher", dispatcher), ("downloader", downloader), ("executor", executor));
SetFields(storyline, ("exitButton", exitButton), ("dispatcher", dispatcher), ("downloader", downloader),
    ("executor", executor), ("borderlessWindow", borderlessWindow), ("feedbackAssistant", feedbackAssistant));
exitButton.onClick.AddListener(storyline.QuitLauncher);

var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null)
        lines.Enqueue(line);
}) { IsBackground = true }.Start();

FrameLoop.Run(new MonoBehaviour[] { launcherVersion, dispatcher, downloader, executor, borderlessWindow, feedbackAssistant, storyline }, () =>
{
    while (lines.TryDequeue(out var line))
    {
        if (line == "shift+alt")
        {
            var hold = !Input.GetKey(KeyCode.LeftShift);
            Input.SetKey(KeyCode.LeftShift, hold);
            Input.SetKey(KeyCode.LeftAlt, hold);
        }
        else if (line.Length == 0 && exitButton.interactable)
            exitButton.onClick.Invoke();
    }
});

static Text Label(string name) => new Text { name = name };

static void SetFields(object component, params (string Name, object Value)[] fields)
{
    foreach (var field in fields)
        component.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, field.Value);
}
