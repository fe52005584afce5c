/*
 * Runs the example with other mods present, mostly as separate processes because the plug-in reads
 * some of them once per process. It checks how the shop reacts: Polish text and prices with the
 * Polish terminal, an English fallback when the string table is bad, and the cashier's emotes. It
 * also checks the gym's health cap and jump factor combined with the shop's perks.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ZabkowySklep.Tests;

// The other mods the plug-in reads, presented by the example as BepInEx would load them.
public class ModTests
{
    static readonly string[] Shelf = { "land", "quota", "sell 20000", "frames 15", "goto Chalk I" };

    [Fact]
    public void WithThePolishTerminalTheShopSpeaksPolishUnlessItsTableIsBad()
    {
        string polish = Session.Process("polish", Shelf);
        Assert.Contains("[E] Dodaj do koszyka", polish);
        Assert.Contains("200,00 BM", polish);

        string folder = Session.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Resources", "Zalka.pl"));
        // The second line has no tab, so the table is bad; the shop must warn, fall back to
        // English and still report ready.
        File.WriteAllText(Path.Combine(folder, "Resources", "Zalka.pl", "Strings.tsv"), "Total\tRazem\nno tab\n");
        string english = Session.Process("polish=" + Path.Combine(folder, "PolskiTerminal.dll"), Shelf);
        Directory.Delete(folder, true);
        Assert.Contains("[Warning:Bummer Mart] Could not load the Polish shop resources.", english);
        Assert.Contains("[E] Add to basket", english);
        Assert.Contains("Bummer Mart ready", english);
    }

    [Fact]
    public void WithTooManyEmotesTheCashierWavesOnEnteringAndCheersOnAPurchase()
    {
        using var session = new Session(new[] { "emotes" }, Shelf.Append("frames 15").ToArray());
        var moving = Session.Find("Suit skeleton").GetComponent<SkinnedMeshRenderer>();
        Assert.True(moving.enabled);
        // hello_friend lasts 2 s, cheer 1.5 s and its loop 1 s more.
        session.Run("frames 150");
        Assert.False(moving.enabled);
        // The purchase starts the cheer; 130 frames later the suit is still moving, and after 30
        // more it has stopped.
        session.Run("interact Chalk I", "goto Checkout", "interact Checkout", "key enter", "frames 130");
        Assert.True(moving.enabled);
        session.Run("frames 30");
        Assert.False(moving.enabled);
    }

    /// <summary>
    /// Reads the y coordinate of each printed player position with the invariant culture and
    /// returns the largest.
    /// </summary>
    static float Peak(string printed) =>
        Regex.Matches(printed, @"player: \([-\d.]+, ([-\d.]+),").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).Max();

    [Fact]
    public void WithTheGymTheHotDogHealsToItsCapAndAPoweredJumpKeepsItsHeight()
    {
        string[] commands = Session.Shopping("Insoles III", "HotDog III")
            .Concat(new[] { "land Experimentation", "look 0 0", "damage 50", "key f2", "frames 5", "frames 120", "damage 10", "key f1" })
            .Concat(Enumerable.Repeat("frames 5", 30)).ToArray();
        string gym = Session.Process("gym=10", commands);
        Assert.Contains("health 200", gym);
        Assert.Contains("health 190", gym);
        string plain = Session.Process("", commands);
        Assert.DoesNotContain("health 200", plain);
        // The gym applies a factor of 1.5 to the jump; the shop adds only what is left of its own.
        float gymPeak = Peak(gym.Substring(gym.LastIndexOf("> key f1"))), plainPeak = Peak(plain.Substring(plain.LastIndexOf("> key f1")));
        Assert.True(gymPeak > plainPeak - 0.5f, $"gym {gymPeak}, plain {plainPeak}");
    }
}
