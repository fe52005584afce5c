using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using ZabkowySklep.Example;

namespace ZabkowySklep.Tests;

// The example's host in a folder of its own, run with commands; what it prints is kept.
sealed class Session : IDisposable
{
    readonly string folder = NewFolder();
    readonly StringWriter output = new StringWriter();
    public Host Host { get; }

    public Session(params string[] commands) : this(new string[0], commands) { }

    // With the other mods named presented (see the example's arguments).
    public Session(string[] mods, params string[] commands)
    {
        Host = Host.Start(output, folder, mods);
        Run(commands);
    }

    // The example as a process of its own with these arguments, for mods that the plug-in reads
    // once per process; returns what it printed.
    public static string Process(string arguments, params string[] commands)
    {
        string folder = NewFolder();
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ZabkowySklep.Example.dll")}\" folder={folder} {arguments}")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = System.Diagnostics.Process.Start(start);
        process.StandardInput.Write(string.Join("\n", commands));
        process.StandardInput.Close();
        string printed = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Directory.Delete(folder, true);
        return printed;
    }

    public string Folder => folder;

    // A temporary folder of a test's own for the config and saves.
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "ZabkowySklep.Tests." + Guid.NewGuid().ToString("N"));

    // Runs the commands and returns what they printed.
    public string Run(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands) Host.Run(command);
        return output.ToString().Substring(start);
    }

    // The crew lands at the company, meets the quota, is paid and buys the products on the
    // shelves named, then the ship leaves.
    public string Buy(params string[] shelves) => Run(Shopping(shelves));

    // The commands of Buy.
    public static string[] Shopping(params string[] shelves) =>
        new[] { "land", "quota", "sell 20000", "frames 15" }.Concat(Order("", shelves)).Concat(new[] { "key escape", "leave" }).ToArray();

    // A player (the command prefix: "" or "p2 ") takes the products from the shelves named and
    // pays for them at the register.
    public static string[] Order(string player, params string[] shelves) =>
        shelves.SelectMany(shelf => new[] { "goto " + shelf, "interact " + shelf }).Concat(new[] { "goto Checkout", "interact Checkout", "key enter" })
            .Select(command => player + command).ToArray();

    // Buys the products, lands on a moon and faces its far end.
    public string OnMoon(params string[] shelves)
    {
        Buy(shelves);
        return Run("land Experimentation", "look 0 0");
    }

    public PlayerControllerB Player => Host.LocalPlayer;

    // A live object of the round by name.
    public static GameObject Find(string name) => GameObject.Find(name) ?? throw new ArgumentException("No object named " + name + ".");

    // Runs frames one at a time and returns the highest the player's feet reached.
    public float HighestIn(int frames)
    {
        float highest = Player.transform.position.y;
        for (int i = 0; i < frames; i++) { Host.Frames(1); highest = Math.Max(highest, Player.transform.position.y); }
        return highest;
    }

    public void Dispose()
    {
        Host.Stop();
        Directory.Delete(folder, true);
    }
}
