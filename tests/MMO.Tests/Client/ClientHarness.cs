using System.Diagnostics;
using System.Reflection;
using MMO.Client;
using MMO.Stubs;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MMO.Tests;

/// <summary>The engine stand-in is process-wide, so the client tests run one at a time.</summary>
[CollectionDefinition("Engine", DisableParallelization = true)]
public class EngineCollection
{
}

/// <summary>
/// Does what the scene and the host do: a "Ground" floor and the client behaviour, its serialized
/// fields set before it is enabled, frames paced at 60 Hz on a real clock, and a server stand-in on a
/// free port of 127.0.0.1.
/// </summary>
internal sealed class ClientHarness : IDisposable
{
    /// <summary>The engine's clock runs from process start, as realtimeSinceStartup does.</summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private double _previous;

    public ClientHarness(bool startServer = true, string address = "127.0.0.1", float connectionTimeoutSeconds = 4f,
        int port = 9)
    {
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        Application.quitRequested = false;
        Screen.width = 1280;
        Screen.height = 720;
        Server = startServer ? DevelopmentServer.Start(0) : null;
        new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
        ClientObject = new GameObject("DevelopmentNetworkClient");
        ClientObject.SetActive(false);
        Client = ClientObject.AddComponent<DevelopmentNetworkClientBehaviour>();
        SetField("_serverAddress", address);
        SetField("_serverPort", Server?.Port ?? port);
        SetField("_connectionTimeoutSeconds", connectionTimeoutSeconds);
        SetTime();
        ClientObject.SetActive(true);
    }

    public DevelopmentServer Server { get; }
    public GameObject ClientObject { get; }
    public DevelopmentNetworkClientBehaviour Client { get; }
    public string Hud => string.Join("\n", GUI.drawnText);

    public void SetField(string name, object value) =>
        typeof(DevelopmentNetworkClientBehaviour).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(Client, value);

    public T GetField<T>(string name) =>
        (T)typeof(DevelopmentNetworkClientBehaviour).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(Client)!;

    public void RunFrames(int frames)
    {
        for (int frame = 0; frame < frames; frame++) RunFrame();
    }

    /// <summary>Runs frames until the condition holds, at most the given number; returns whether it held.</summary>
    public bool RunUntil(Func<bool> condition, int maximumFrames = 600)
    {
        for (int frame = 0; frame < maximumFrames; frame++)
        {
            if (condition()) return true;
            RunFrame();
        }
        return condition();
    }

    public bool Connect() => RunUntil(() => Client.IsConnected && Client.ReplicatedNpcCount > 0);

    public void Dispose()
    {
        EngineLoop.Shutdown();
        Server?.Dispose();
    }

    private void RunFrame()
    {
        double wait = _previous + 1.0 / 60.0 - Clock.Elapsed.TotalSeconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        SetTime();
        EngineLoop.RunFrame();
    }

    private void SetTime()
    {
        double now = Clock.Elapsed.TotalSeconds;
        Time.unscaledDeltaTime = _previous == 0 ? 0f : (float)(now - _previous);
        Time.unscaledTime = (float)now;
        Time.realtimeSinceStartupAsDouble = now;
        _previous = now;
    }
}

/// <summary>Input steps of the client tests: a one-frame press, and where a world point shows on the screen.</summary>
internal static class ClientInput
{
    public static DevelopmentPlayerView ConnectLocalPlayer(ClientHarness harness)
    {
        Assert.True(harness.Connect());
        Assert.True(harness.RunUntil(() => harness.GetField<DevelopmentPlayerView>("_localPlayerView") != null));
        harness.RunFrames(2);
        return harness.GetField<DevelopmentPlayerView>("_localPlayerView");
    }

    /// <summary>Holds the key or button for one frame.</summary>
    public static void Press(ClientHarness harness, ButtonControl control)
    {
        control.SetPressed(true);
        harness.RunFrames(1);
        control.SetPressed(false);
    }

    /// <summary>The pixel (origin bottom left) of a world point, from the main camera's pose and its 60° view.</summary>
    public static Vector2 ScreenPoint(Vector3 world)
    {
        Vector3 local = Camera.main.transform.InverseTransformPoint(world);
        float tangent = Mathf.Tan(30f * Mathf.Deg2Rad);
        return new Vector2(
            (local.x / local.z / (tangent * Screen.width / Screen.height) + 1f) * 0.5f * Screen.width,
            (local.y / local.z / tangent + 1f) * 0.5f * Screen.height);
    }
}
