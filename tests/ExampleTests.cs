using System.IO;
using HarmonyLib;
using Xunit;
using ZabkowySklep.Example;

// The plug-in's Harmony patches are process-wide, so the tests that apply them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZabkowySklep.Tests;

public class ExampleTests
{
    [Fact]
    public void ThePlugInStartsAsTheExampleJoinsIt()
    {
        string folder = Session.NewFolder();
        Host host = Host.Start(TextWriter.Null, folder);
        try
        {
            Assert.Contains(ShopPlugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetworkManager), "SaveGame")).Owners);
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", ShopPlugin.Id + ".cfg")));
            // Player 2's game started its own copy, with its own config.
            Assert.True(File.Exists(Path.Combine(folder, "Player 2", "BepInEx", "config", ShopPlugin.Id + ".cfg")));
        }
        finally
        {
            host.Stop();
            Directory.Delete(folder, true);
        }
    }
}
