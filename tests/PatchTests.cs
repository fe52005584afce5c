/*
 * Collects every method in the plug-in's HarmonyPatch classes that is named or marked as a prefix,
 * postfix, transpiler or finalizer. It then applies all patches under a Harmony id of its own and
 * asserts that each collected method is among the applied patches, so a patch whose target is not
 * matched fails the test.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ZabkowySklep.Tests;

public class PatchTests
{
    [Fact]
    public void EveryPatchOfThePlugInFindsItsTarget()
    {
        var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        string[] kinds = { "Prefix", "Postfix", "Transpiler", "Finalizer" };
        var patches = AccessTools.GetTypesFromAssembly(typeof(ShopPlugin).Assembly)
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any())
            .SelectMany(t => t.GetMethods(flags))
            .Where(m => kinds.Contains(m.Name) || m.GetCustomAttributes().Any(a => kinds.Any(k => a.GetType().Name == "Harmony" + k)))
            .ToList();
        Assert.NotEmpty(patches);

        // A separate id lets the check count only these patches, and lets UnpatchSelf remove just
        // them.
        var harmony = new Harmony("test." + ShopPlugin.Id);
        try
        {
            harmony.PatchAll(typeof(ShopPlugin).Assembly);
            var applied = harmony.GetPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == harmony.Id).Select(p => p.PatchMethod).ToHashSet();
            Assert.All(patches, m => Assert.Contains(m, applied));
        }
        finally { harmony.UnpatchSelf(); }
    }
}
