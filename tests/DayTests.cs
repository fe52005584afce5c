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
        Assert.True(Vector3.Distance(new Vector3(cashier.x, 0f, cashier.z), new Vector3(register.x, 0f, register.z)) < 2f);
    }
}
