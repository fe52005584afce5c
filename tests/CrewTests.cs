/*
 * Runs the example with a second player whose game loads its own copy of the plug-in, and checks
 * that what one side does shows on the other: player 2's order charges player 2's wallet on the
 * host, and the host's chalk arrow, frost shell, eating and jumping appear in player 2's view.
 */
using System.Text.RegularExpressions;
using Saltanis.Economy;
using Xunit;

namespace ZabkowySklep.Tests;

// Player 2's game, with its own copy of the plug-in, through the example's p2 commands.
public class CrewTests
{
    [Fact]
    public void PlayerTwoOrdersAndPaysAndTheHostChargesItsWallet()
    {
        using var session = new Session("land", "quota", "p2 sell 20000", "frames 15");
        // The wallet mod keeps its balances for the whole process, other tests' included.
        long before = CrewWallet.Balance(StartOfRound.Instance.allPlayerScripts[1]);
        string shown = session.Run(Session.Order("p2 ", "Soda II"));
        Assert.Contains("p2 hud: [F1] Slop-Cola", shown);
        // Soda II costs 2500 here, and it is taken from player 2's wallet, the second entry of
        // allPlayerScripts.
        Assert.Equal(before - 2500, CrewWallet.Balance(StartOfRound.Instance.allPlayerScripts[1]));
    }

    [Fact]
    public void TheHostsChalkArrowAppearsOnPlayerTwosSide()
    {
        using var session = new Session();
        session.OnMoon("Chalk I");
        session.Run("look 0 60", "key f1", "key f1", "frames 30");
        Assert.Contains("p2   Trail Mix arrow", session.Run("p2 objects Trail Mix arrow"));
    }

    [Fact]
    public void FrostBreathFreezesPlayerTwoOnBothSides()
    {
        using var session = new Session();
        session.OnMoon("IceCream I");
        session.Run("look 180 0", "key f1", "frames 30");
        Assert.Equal("Player 2", Session.Find("FrostBites ice shell").transform.parent.name);
        Assert.Contains("p2   FrostBites ice shell", session.Run("p2 objects FrostBites"));
        session.Run("p2 frames 1");
        // Once frozen, a walk command prints no position line for player 2.
        Assert.DoesNotContain("p2 player:", session.Run("p2 walk 0 1 30"));
    }

    [Fact]
    public void PlayerTwoSeesPlayerOneEatAndJump()
    {
        // Keeps only the rotation text of an inspect printout, so two printouts are compared by
        // pose alone.
        static string Turn(string inspected) => Regex.Match(inspected, @"rotation \([^)]*\)").Value;
        using var session = new Session();
        session.OnMoon("Insoles III", "HotDog I");
        session.Run("damage 30", "key f2", "frames 5");
        Assert.Contains("p2   Hot Dog use (crew)", session.Run("p2 objects crew"));
        session.Run("frames 60");
        string standing = Turn(session.Run("p2 inspect Player 1 body/spine/thigh.L"));
        session.Run("key f1", "frames 10");
        // After player 1 jumps with F1, the thigh's rotation on player 2's side differs from the
        // standing one.
        Assert.NotEqual(standing, Turn(session.Run("p2 inspect Player 1 body/spine/thigh.L")));
    }
}
