/*
 * Stand-in for the game client exe that the launcher starts: it appends the arguments and the
 * working folder it was started with to launched.txt beside itself, so a run shows what the
 * launcher passed.
 */
using System;
using System.IO;

public static class GameClient
{
    public static void Main(string[] args)
    {
        var line = $"args: {string.Join(" ", args)} | cwd: {Environment.CurrentDirectory}";
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched.txt"), line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
