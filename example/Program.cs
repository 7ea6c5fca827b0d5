using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

/// <summary>
/// The start: registers the scenes, loads "Start" (or --scene NAME), runs frames at 60 a second and
/// takes one command a line on standard input between frames. The end of input quits.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string scene = "Start";
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--scene") scene = args[i + 1];

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Scenes.Register();
        Player.Boot(typeof(GameStart).Assembly, scene);
        var clock = Stopwatch.StartNew();
        long frames = 0;
        // The first command is taken once the first scene has run 0.3 s: a user acts only after the
        // window is up, and the scripts' startup (a language load, coroutines) has taken its time.
        float waitUntil = 0.3f;
        while (!Player.HasQuit)
        {
            Player.Frame();
            while (!Player.HasQuit && Time.time >= waitUntil && lines.TryTake(out string line))
                waitUntil = Commands.Run(line);
            if (lines.IsCompleted && Time.time >= waitUntil) Player.Quit();
            frames++;
            int ahead = (int)(frames * 1000 / 60 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
        Console.Out.Flush();
        return 0;
    }
}
