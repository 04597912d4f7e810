using System;
using System.IO;
using HarmonyLib;
using LethalLib.Modules;
using ModelReplacement;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from an empty world and no config files, with the console captured to read the log.
public abstract class World : IDisposable
{
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    protected World()
    {
        Reset();
        Console.SetOut(log);
    }

    protected string Log => log.ToString();

    protected static void Reset()
    {
        Engine.Reset();
        ModelReplacementAPI.RegisteredSuits.Clear();
        Items.RegisteredItems.Clear();
        new Harmony("Garvalio.HaloScrap").UnpatchAll("Garvalio.HaloScrap");
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
    }

    // Runs the action with a file beside the plug-ins replaced by this text, or gone when it is null.
    protected static void WithFile(string name, string text, Action action)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name);
        var saved = File.ReadAllText(path);
        if (text == null) File.Delete(path);
        else File.WriteAllText(path, text);
        try { action(); }
        finally { File.WriteAllText(path, saved); }
    }

    public void Dispose() => Console.SetOut(console);
}
