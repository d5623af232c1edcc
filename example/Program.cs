// The console host: plays Unity's part for the game's scripts on the stand-in.
// It registers the scenes, loads the first one and steps frames at 60 per second,
// reading one command a line from standard input (see README.md).
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

static class Program
{
    const float Frame = 1f / 60f;

    static int Main()
    {
        Host.Reset();
        Host.RegisterScene("Boot", Scenes.Boot);
        Host.RegisterScene("MainMenu", Scenes.MainMenu);
        Host.RegisterScene("Game", Scenes.Game);
        SceneManager.LoadScene(0);
        Host.Step(Frame);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            float seconds = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0f;
            if (parts[0] == "wait") Host.Run(seconds, Frame);
            else if (parts[0] == "click") { Host.Click(); Host.Step(Frame); }
            else if (Enum.TryParse(parts[0], true, out Key key) && key != Key.None)
            {
                Host.Press(key, seconds);
                Host.Run(Math.Max(seconds, Frame), Frame);
            }
            else Console.WriteLine("unknown command: " + line);
        }
        Host.Run(2f, Frame);
        Console.WriteLine("[" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "] scene: " + SceneManager.GetActiveScene().name);
        return 0;
    }
}
