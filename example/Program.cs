// The program's start: boots the engine stand-in with the game's scenes and reads typed commands.
using System;

public static class Program
{
    public static void Main()
    {
        Host host = new Host("example.prefs", Console.WriteLine);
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
