/*
 * Each test builds its own Session, which is disposed when the test ends, and drives it with text
 * commands: buying, landing on a moon, pressing keys, walking and running frames. The text that
 * OnMoon and Run return is the HUD and status output, and the tests match it for charges, health,
 * stamina and messages. Other tests read game objects directly through Session.Find and the
 * Player, or through Unity lookups. Abilities go on F1, or on F2 for the second of two bought
 * items.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace ZabkowySklep.Tests;

// The abilities, each bought at the shop and used on a moon through the example's commands.
public class AbilityTests
{
    [Fact]
    public void TheHudShowsASpentChargeAndItsRecharge()
    {
        using var session = new Session();
        Assert.Contains("[F1] Scanadol Tablets 1/1", session.OnMoon("Gum I"));
        // Pressing F1 spends the only charge, and the line then shows the time left to recharge.
        Assert.Contains("[F1] Scanadol Tablets 0/1 · 75 s", session.Run("key f1", "frames 30"));
        // 4600 more frames must cover the whole recharge for the count to read full again.
        Assert.Contains("[F1] Scanadol Tablets 1/1", session.Run("frames 4600"));
    }

    [Fact]
    public void TheGlowCandysLightIsOnThePlayer()
    {
        using var session = new Session();
        session.OnMoon("Candy I");
        Light light = Session.Find("Glow Drops light").GetComponent<Light>();
        // The light is checked only after the player has walked away from the start, so it must
        // follow the player rather than stay where it was made.
        session.Run("walk 1 0 30");
        Assert.True(light.enabled);
        Assert.True(Vector3.Distance(light.transform.position, session.Player.transform.position) < 1.5f);
    }

    [Fact]
    public void HidingInTheDumpsterTakesItsWaitAndELetsThePlayerOut()
    {
        using var session = new Session("land", "goto Dumpster interaction");
        // While the climbing-in wait runs, the player can still move.
        Assert.Contains("Climbing in", session.Run("interact Dumpster interaction", "frames 60"));
        Assert.False(session.Player.disableMoveInput);
        Assert.Contains("Inside the dumpster", session.Run("frames 150"));
        // Once inside, move input is blocked and the player crouches until E is pressed.
        Assert.True(session.Player.disableMoveInput && session.Player.isCrouching);
        session.Run("key e", "frames 5");
        Assert.False(session.Player.disableMoveInput);
    }

    [Fact]
    public void FrostBreathFreezesTheEnemyAndItMovesAgainAfterTheRelease()
    {
        using var session = new Session();
        session.OnMoon("IceCream I");
        var enemy = Session.Find("Crawler").GetComponent<CrawlerAI>();
        session.Run("walk 0 1 90", "frames 80", "key f1", "frames 30");
        // Assert.Equal below compares exactly, so a frozen enemy must not drift at all during the
        // 120 frames.
        Vector3 frozenAt = enemy.transform.position;
        Assert.False(enemy.enabled);
        Assert.True(enemy.agent.isStopped);
        session.Run("frames 120");
        Assert.Equal(frozenAt, enemy.transform.position);
        // After 240 more frames the freeze has been released, so the enemy is enabled and moves
        // away from frozenAt.
        session.Run("frames 240");
        Assert.True(enemy.enabled);
        Assert.NotEqual(frozenAt, enemy.transform.position);
    }

    [Fact]
    public void WallWalkingGoesUpTheWallAndOverItsLedge()
    {
        using var session = new Session();
        session.OnMoon("Chips I");
        session.Run("look 90 0", "key f1", "frames 5", "walk 0 1 60");
        float highest = session.Player.transform.position.y;
        // The highest y over four walks is kept because the player may step down off the ledge
        // before the last position is read.
        for (int i = 0; i < 3; i++) { session.Run("walk 0 1 60"); highest = Mathf.Max(highest, session.Player.transform.position.y); }
        Assert.True(highest > 1f, "the player never stood on the ledge");
        Assert.True(session.Player.transform.position.x > -3f, "the player never got over the wall");
    }

    [Fact]
    public void TheRoofScrapDropsOncePerSaveSlot()
    {
        static int Boomboxes() => Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Count(item => item.itemName == "Boombox");
        using var session = new Session("land", "frames 60");
        Assert.Equal(1, Boomboxes());
        // A second landing in the same save slot must not add another Boombox. Only loading slot 2
        // raises the count to 2.
        session.Run("leave", "land", "frames 60");
        Assert.Equal(1, Boomboxes());
        session.Run("leave", "reload 2", "land", "frames 60");
        Assert.Equal(2, Boomboxes());
    }

    [Fact]
    public void ScannerVisionChangesTheCamerasSettingsAndPutsThemBack()
    {
        using var session = new Session();
        session.OnMoon("Gum I");
        var camera = session.Player.gameplayCamera.GetComponent<HDAdditionalCameraData>();
        session.Run("key f1", "frames 30");
        Assert.True(camera.customRenderingSettings);
        Assert.NotNull(GameObject.Find("Scanadol night vision"));
        session.Run("frames 700");
        // After 700 frames the effect ends, and both the camera override and the night-vision
        // object must be gone.
        Assert.False(camera.customRenderingSettings);
        Assert.Null(GameObject.Find("Scanadol night vision"));
    }

    [Fact]
    public void ASodaCanThrownOntoOpenFloorLands()
    {
        using var session = new Session();
        session.Buy("Soda I");
        string shown = session.Run("land Experimentation", "key f1", "frames 60");
        Assert.DoesNotContain("nowhere for the can", shown);
        // "0/1" shows that the throw spent the can's charge.
        Assert.Contains("Slop-Cola 0/1", shown);
    }

    [Fact]
    public void SodaFoamHidesThePlayerFromTheEnemy()
    {
        using var session = new Session();
        session.OnMoon("Soda I");
        var enemy = Session.Find("Crawler").GetComponent<CrawlerAI>();
        session.Run("walk 0 1 20", "key f1", "frames 60", "walk 0 1 40", "frames 30");
        // Inside the foam the enemy has no target. Three hundred frames later it targets the
        // player again, so the cover wears off.
        Assert.Null(enemy.targetPlayer);
        session.Run("frames 300");
        Assert.Same(session.Player, enemy.targetPlayer);
    }

    [Fact]
    public void TheScrapPullBringsTheNearestScrap()
    {
        using var session = new Session();
        session.OnMoon("Bandages I");
        Transform near = Session.Find("Large axle").transform, far = Session.Find("Brass bell").transform;
        Vector3 farAt = far.position;
        session.Run("key f1", "frames 120");
        Assert.True(Vector3.Distance(near.position, session.Player.transform.position) < 0.5f);
        // The farther scrap must stay exactly where it was, so only the nearest one is pulled.
        Assert.Equal(farAt, far.position);
    }

    [Fact]
    public void TheDodgeMovesThePlayerAndBlocksAHit()
    {
        using var session = new Session();
        session.OnMoon("Gloves I");
        float before = session.Player.transform.position.z;
        session.Run("key f1", "frames 5", "damage 30");
        // The hit lands during the dodge and takes nothing from full health.
        Assert.Equal(100, session.Player.health);
        session.Run("frames 120");
        // The precision argument 1 compares to one decimal place, so the dodge must end about one
        // unit back along z.
        Assert.Equal(before - 1f, session.Player.transform.position.z, 1);
    }

    [Fact]
    public void BatteriesChargeTheHeldItem()
    {
        using var session = new Session();
        session.OnMoon("Batteries I");
        Assert.Contains("Hold a battery-powered item", session.Run("key f1"));
        Assert.Contains("holding Flashlight charge 0.55", session.Run("grab Flashlight", "key f1", "frames 10"));
    }

    [Fact]
    public void HotDogWaterAndEnergyDrinkRestoreHealthAndStamina()
    {
        using var session = new Session();
        // Player 2 buys a hot dog too; the host, which decides its healing, sees its damage.
        session.Run(Session.Shopping("HotDog I", "Water III").SkipLast(1).Append("p2 sell 20000")
            .Concat(Session.Order("p2 ", "HotDog I")).Concat(new[] { "leave", "land Experimentation" }).ToArray());
        // From 100, damage 30 leaves 70, and the hot dog brings it back to 85. Further healing
        // over the next 900 frames reaches 93.
        Assert.Contains("health 85", session.Run("damage 30", "key f1", "frames 5"));
        Assert.Matches("p2 player: .* health 85", session.Run("p2 damage 30", "p2 key f1", "p2 frames 5"));
        Assert.Contains("health 93", session.Run("frames 900"));
        // A new save slot has its own two purchases.
        session.Run("leave", "reload 2");
        session.Buy("Energy I");
        // Two jumps use up stamina first, so the drink has something to restore to 1.00.
        session.Run("land Experimentation", "key space", "frames 60", "key space", "frames 60");
        Assert.Contains("stamina 1.00", session.Run("key f1", "frames 5"));
    }

    [Fact]
    public void APoweredJumpGoesHigherThanAPlainOne()
    {
        using var session = new Session();
        session.OnMoon("Insoles III");
        session.Run("key space");
        float plain = session.HighestIn(90);
        session.Run("key f1");
        float powered = session.HighestIn(150);
        // The powered jump must peak more than four units above the plain one.
        Assert.True(powered > plain + 4f, $"powered {powered}, plain {plain}");
    }

    [Fact]
    public void SupplyPatchesGuardTheBoostedHealthAndThePoweredJump()
    {
        using var session = new Session();
        session.OnMoon("Insoles III", "HotDog III");
        session.Run("damage 50", "key f2", "frames 5");
        // Damage 50 leaves 50, and F2 lifts health to 150, above the 100 that a fresh player has.
        Assert.Equal(150, session.Player.health);
        session.Run("damage 120");
        Assert.Equal(30, session.Player.health);
        // During the powered jump, gravity damage and gravity death are blocked and health stays
        // 30.
        session.Run("key f1", "frames 10", "damage 20 gravity", "death gravity");
        Assert.Equal(30, session.Player.health);
        // Damage of another kind still goes through during the jump, taking health from 30 to 20.
        session.Run("damage 10 mauling");
        Assert.Equal(20, session.Player.health);
        session.HighestIn(150);
        Assert.Equal(20, session.Player.health);
        // Once the jump is over, a gravity death is no longer blocked.
        session.Run("death gravity");
        Assert.True(session.Player.isPlayerDead);
    }
}
