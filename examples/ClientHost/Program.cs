// Does the host's part that Unity does for the development client: it creates what the scene
// holds, sets the screen and the clock, drives the keyboard and mouse from an input script and runs
// the frame loop of the engine stand-in (stubs/UnityEngine). Other arguments, such as
// --mmo-server and --mmo-port, reach DevelopmentNetworkClientBehaviour.ApplyCommandLineOverrides.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using MMO.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// With the 60-per-second pacing below, the default 1800 frames run for about 30 seconds.
int frames = 1800;
string inputPath = null;
// Only --frames and --input are read here, each with the following argument; a flag given as the
// last argument is ignored, and a --frames value that is not an integer throws.
for (int index = 0; index + 1 < args.Length; index++)
{
    if (args[index] == "--frames") frames = int.Parse(args[++index], CultureInfo.InvariantCulture);
    else if (args[index] == "--input") inputPath = args[++index];
}
var script = new List<string[]>();
if (inputPath != null)
{
    foreach (string line in File.ReadAllLines(inputPath))
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A script line is a frame number, a verb and its arguments; a line with fewer than two
        // words, or one starting with #, is skipped.
        if (words.Length >= 2 && !words[0].StartsWith('#')) script.Add(words);
    }
}

Screen.width = 1280;
Screen.height = 720;
// The scene's floor: a flat 10 m box that the arena view scales to the whole world.
GameObject ground = new GameObject("Ground");
ground.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
GameObject clientObject = new GameObject("DevelopmentNetworkClient");
DevelopmentNetworkClientBehaviour client = clientObject.AddComponent<DevelopmentNetworkClientBehaviour>();

const double FrameSeconds = 1.0 / 60.0;
Stopwatch clock = Stopwatch.StartNew();
double previous = 0.0;
var releaseNextFrame = new List<ButtonControl>();
for (int frame = 1; frame <= frames && !Application.quitRequested; frame++)
{
    // Key-press releases come at the start of the next frame, before its actions, so the key is
    // held for exactly one frame.
    foreach (ButtonControl control in releaseNextFrame) control.SetPressed(false);
    releaseNextFrame.Clear();
    // Every line is checked on every frame, and a line whose frame number is never reached is
    // never applied.
    foreach (string[] action in script)
    {
        if (int.Parse(action[0], CultureInfo.InvariantCulture) == frame) Apply(action, releaseNextFrame);
    }

    double now = clock.Elapsed.TotalSeconds;
    // The first frame's delta is the time since the clock started.
    Time.unscaledDeltaTime = (float)(now - previous);
    Time.unscaledTime = (float)now;
    Time.realtimeSinceStartupAsDouble = now;
    previous = now;
    EngineLoop.RunFrame();

    if (frame % 60 == 0)
    {
        Console.WriteLine($"--- frame {frame}");
        Console.WriteLine(string.Join(Environment.NewLine, GUI.drawnText));
        foreach (string text in UIDocument.ShownText()) Console.WriteLine("[dialog] " + text);
    }
    // Pacing is absolute: frame 60 aims at 1.0 s, so finishing at 0.98 s sleeps 0.02 s, while a
    // late frame does not sleep and the next frames catch up without drift.
    double wait = frame * FrameSeconds - clock.Elapsed.TotalSeconds;
    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
}

// Captured before Shutdown, so it shows the session as it stood at the end of the loop.
DevelopmentClientAutomationSnapshot snapshot = client.CaptureAutomationSnapshot();
Console.WriteLine($"Connected: {client.IsConnected}");
Console.WriteLine($"Snapshot frames: {snapshot.ReceivedSnapshotFrames} | incomplete: {snapshot.IncompleteSnapshotFrames} | " +
                  $"prediction corrections: {snapshot.PredictionCorrections} | discarded catch-up ticks: {snapshot.DiscardedCatchUpTicks}");
Console.WriteLine($"Visible players: {snapshot.VisiblePlayers} | NPCs: {snapshot.VisibleNpcs} | " +
                  $"held/interpolated/extrapolated/frozen/unavailable: {snapshot.HeldPresentationSamples}/" +
                  $"{snapshot.InterpolatedPresentationSamples}/{snapshot.ExtrapolatedPresentationSamples}/" +
                  $"{snapshot.FrozenPresentationSamples}/{snapshot.UnavailablePresentationSamples}");
// Ends the session as quitting the application does: OnApplicationQuit sends the client's SessionClose.
EngineLoop.Shutdown();

static void Apply(string[] action, List<ButtonControl> releaseNextFrame)
{
    switch (action[1])
    {
        case "key-down": Key(action[2]).SetPressed(true); break;
        case "key-up": Key(action[2]).SetPressed(false); break;
        case "key-press":
            Key(action[2]).SetPressed(true);
            releaseNextFrame.Add(Key(action[2]));
            break;
        case "mouse-move":
            Vector2 position = new Vector2(Number(action[2]), Number(action[3]));
            // The delta is computed before the position is replaced, so it is the move from the
            // last scripted position.
            Mouse.current.delta.SetValue(position - Mouse.current.position.ReadValue());
            Mouse.current.position.SetValue(position);
            break;
        case "mouse-down": MouseButton(action[2]).SetPressed(true); break;
        case "mouse-up": MouseButton(action[2]).SetPressed(false); break;
        case "scroll": Mouse.current.scroll.SetValue(new Vector2(0f, Number(action[2]))); break;
        case "click": UIDocument.ClickButton(action[2]); break;
        // The label is the rest of the words joined by single spaces, so runs of spaces in the
        // script collapse to one.
        case "gui-button": GUI.PressButton(string.Join(' ', action, 2, action.Length - 2)); break;
        default: throw new ArgumentException("Unknown input verb: " + action[1]);
    }
}

static KeyControl Key(string name)
{
    // A key name is matched case-insensitively with Key appended, so space finds spaceKey; an
    // unknown name throws.
    PropertyInfo property = typeof(Keyboard).GetProperty(name + "Key", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
    return (KeyControl)(property ?? throw new ArgumentException("Unknown key: " + name)).GetValue(Keyboard.current);
}

// Any name other than right gives the left button.
static ButtonControl MouseButton(string name) => name == "right" ? Mouse.current.rightButton : Mouse.current.leftButton;

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
