using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Starts the game as the example does, on a fresh engine and a fresh save folder, and drives it.
/// </summary>
public static class GameHost
{
    /// <summary>
    /// Loads the first scene (the framework root and the splash) with a new save folder, or with the
    /// given one, as a restart of the program finds it, on a machine of the given language.
    /// </summary>
    public static void Boot(RuntimePlatform platform = RuntimePlatform.LinuxPlayer, string dataPath = null, SystemLanguage language = SystemLanguage.English)
    {
        Engine.Reset();
        // The same chances every run: hotspots, for one, start their loops at a random offset.
        UnityEngine.Random.InitState(0);
        Engine.FrameStep = 1f / 60f;
        Application.platform = platform;
        Application.systemLanguage = language;
        Application.persistentDataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Scenes.Register();
        SceneManager.LoadScene(0);
        Engine.Step();
    }

    /// <summary>Boots and goes straight to the level, as a scene load from the menu does.</summary>
    public static PlayerEntity Level(string scene = Scenes.LEVEL, RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
    {
        Boot(platform);
        SceneManager.LoadScene(scene);
        Engine.Step();
        Engine.Step();
        return DRADERO.KQGame.Player;
    }

    /// <summary>Steps frames until the condition holds; fails after the given seconds.</summary>
    public static void RunUntil(Func<bool> condition, float seconds, string what)
    {
        for (float t = 0f; t < seconds; t += Engine.FrameStep)
        {
            if (condition()) return;
            Engine.Step();
        }
        Assert.True(condition(), "Timed out waiting for " + what);
    }

    /// <summary>Holds the keys for one frame, then lets the given seconds run.</summary>
    public static void Press(float thenSeconds, params KeyCode[] keys)
    {
        Engine.Press(keys);
        Engine.Step();
        if (thenSeconds > 0f) Engine.Run(thenSeconds);
    }

    /// <summary>Records every firing of the named events, with their parameters.</summary>
    public static List<(string name, object[] args)> Listen(params string[] eventNames)
    {
        var fired = new List<(string, object[])>();
        foreach (string name in eventNames)
        {
            DRADERO.Events.Register(name, args => fired.Add((name, args)));
        }
        return fired;
    }

    public static T Find<T>(string path) where T : Component
    {
        return GameObject.Find(path).GetComponent<T>();
    }

    /// <summary>The object at the path under the framework root, active or not.</summary>
    public static GameObject Framework(string path)
    {
        return GameObject.Find("GartelinFramework").transform.Find(path).gameObject;
    }
}
