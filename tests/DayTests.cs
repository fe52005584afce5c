/*
 * Checks the cashier's place in the shop and how a bought perk lives across the game's days: it is
 * active for three landings of the next quota, is gone after the third, and firing clears the
 * campaign. Its effects also go away: chalk arrows are gone on a new landing, and the tote bag's
 * fifth slot drops its item on death and is gone after leaving.
 */
using UnityEngine;
using Xunit;

namespace ZabkowySklep.Tests;

// The shop's cashier and the game's days, through the example's commands.
public class DayTests
{
    [Fact]
    public void TheShopHasItsCashierBehindTheRegister()
    {
        using var session = new Session("land", "frames 5");
        Vector3 cashier = Session.Find("Cashier").transform.position, register = Session.Find("Checkout").transform.position;
        // Heights are set to zero so that only the horizontal distance counts, and it must be
        // under 2 units.
        Assert.True(Vector3.Distance(new Vector3(cashier.x, 0f, cashier.z), new Vector3(register.x, 0f, register.z)) < 2f);
    }

    [Fact]
    public void AnOrderIsAPerkForThreeWorkDaysOfTheNextQuotaAndFiringClearsTheCampaign()
    {
        using var session = new Session();
        session.Buy("Soda II");
        session.Run("deadline");
        for (int day = 0; day < 3; day++)
        {
            session.Run("land Experimentation", "frames 15");
            Assert.Equal(ProductId.Soda, ShopPlugin.Instance.Status.FirstActiveAbility);
            session.Run("leave");
        }
        // After the third day's leave and 15 more frames, no perk is active.
        session.Run("frames 15");
        Assert.Equal(0UL, ShopPlugin.Instance.Status.Active);

        session.Buy("Chalk I");
        Assert.Equal(ProductId.Chalk, ShopPlugin.Instance.Status.FirstActiveAbility);
        session.Run("fired", "frames 15");
        // Firing sets the campaign's Target back to 1 and clears Ordered and Active.
        Assert.Equal((1, 0UL, 0UL), (ShopPlugin.Instance.Status.Target, ShopPlugin.Instance.Status.Ordered, ShopPlugin.Instance.Status.Active));
    }

    [Fact]
    public void ChalkArrowsAreGoneOnTheNextLanding()
    {
        using var session = new Session();
        session.OnMoon("Chalk I");
        session.Run("look 0 60", "key f1", "key f1", "frames 30");
        // Find throws when no such object exists, so this proves the arrow was there before
        // leaving.
        Session.Find("Trail Mix arrow");
        session.Run("leave", "land Experimentation", "frames 15");
        Assert.Null(GameObject.Find("Trail Mix arrow"));
    }

    [Fact]
    public void TheToteBagsFifthSlotHoldsAnItemThatFallsOnDeathAndGoesOnRevival()
    {
        using var session = new Session();
        session.OnMoon("Bag I");
        session.Run("grab Large axle", "grab Brass bell", "grab Flashlight", "grab Boombox", "grab Brass bell");
        Assert.Equal(5, session.Player.ItemSlots.Length);
        GrabbableObject bagged = session.Player.ItemSlots[4];
        Assert.True(bagged && bagged.isHeld);
        session.Run("death");
        Assert.False(bagged.isHeld);
        // After death the bagged item is no longer held and lies in the moon's scene.
        Assert.Equal("Experimentation", bagged.gameObject.scene.name);
        session.Run("leave", "frames 30");
        Assert.Equal(4, session.Player.ItemSlots.Length);
    }
}
