// The program's start: boots the engine stand-in with the game's scenes and reads typed commands.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // Saved settings stay in one place per user, whatever the working folder
        string prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application.identifier, "prefs.json");
        Host host = new Host(prefs, Console.WriteLine);
        Console.WriteLine("Type commands (show, load <Scene>, click, set, drag, expand, swipe, wait, server, quit).");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit")
                break;
            host.Execute(line);
        }
        host.Quit();
    }
}
