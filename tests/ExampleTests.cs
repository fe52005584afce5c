using System;
using System.IO;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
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
        string folder = Path.Combine(Path.GetTempPath(), "ZabkowySklep.Tests." + Guid.NewGuid().ToString("N"));
        Host host = Host.Start(TextWriter.Null, folder);
        try
        {
            Assert.Contains(ShopPlugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetworkManager), "SaveGame")).Owners);
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", ShopPlugin.Id + ".cfg")));
            // The other player's client asks for the shop's state; the host's handler answers at once.
            int replies = 0;
            host.OtherClient.CustomMessagingManager.RegisterNamedMessageHandler(ShopPlugin.Id + "/17/status", (sender, reader) => replies++);
            using var request = new FastBufferWriter(1, Allocator.Temp);
            request.WriteValueSafe((byte)0);
            host.OtherClient.CustomMessagingManager.SendNamedMessage(ShopPlugin.Id + "/17/request", NetworkManager.ServerClientId, request);
            Assert.Equal(1, replies);
        }
        finally
        {
            host.Stop();
            Directory.Delete(folder, true);
        }
    }
}
