using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: plays the part of Unity and of the scene files. Registers the scenes' builders, loads the
/// first scene (and then the scene named on the command line, if any, as playing it from the editor does)
/// and steps frames; each line of standard input names the keys to hold for one frame, or "wait N" to run
/// N seconds. It prints, with the game time, what a player would hear and see.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Engine.FrameStep = 1f / 60f;
        Engine.Report = line => Console.WriteLine(Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture) + " " + line);
        Scenes.Register();
        SceneManager.LoadScene(0);
        Engine.Step();
        if (args.Length > 0)
        {
            SceneManager.LoadScene(args[0]);
            if (SceneManager.GetActiveScene().name != args[0]) return 1;
            Engine.Step();
        }

        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[0] == "wait")
            {
                Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                continue;
            }
            KeyCode[] keys = words.Select(w => Enum.TryParse(w, out KeyCode k) ? k : KeyCode.None).Where(k => k != KeyCode.None).ToArray();
            Engine.Press(keys);
            Engine.Step();
        }
        return 0;
    }
}
