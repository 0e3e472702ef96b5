// The host: dotnet run --project example -- SCENE [args], run in the folder the program lives in.
using System;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0 || !Scenes.Names.Contains(args[0]))
        {
            Console.Error.WriteLine("usage: example SCENE [args]   SCENE: " + string.Join(", ", Scenes.Names));
            return 2;
        }
        Scenes.Start(args[0], Environment.CurrentDirectory);
        Host.Run(Console.In);
        return 0;
    }
}
