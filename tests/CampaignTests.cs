/*
 * Drives a Campaign through BuyBasket, which returns a PurchaseResult, and through AdvanceTo,
 * which turns a wallet's pending order into its active one; the balance changes only on Bought.
 */
using Xunit;

namespace ZabkowySklep.Tests;

public class CampaignTests
{
    /// <summary>
    /// Builds the ulong Items value of a basket that holds each given product at level 1.
    /// </summary>
    static ulong Basket(params ProductId[] items)
    {
        var basket = new ShopBasket();
        foreach (var item in items) basket.Put(Product.Find(item), 1);
        return basket.Items;
    }

    [Fact]
    public void BuyBasketChecksEverythingBeforeCharging()
    {
        var campaign = new Campaign { Cycle = 2 };
        campaign.GetOrCreate("ann").Balance = 1500;
        Assert.Equal(PurchaseResult.EmptyBasket, campaign.BuyBasket("ann", 0));
        Assert.Equal(PurchaseResult.InsufficientFunds, campaign.BuyBasket("bob", Basket(ProductId.Water)));
        Assert.Equal(PurchaseResult.InsufficientFunds, campaign.BuyBasket("ann", Basket(ProductId.Insoles, ProductId.IceCream)));
        // None of the refusals above took anything from the 1500, so every check runs before the
        // charge.
        Assert.Equal(1500, campaign.Find("ann").Balance);

        Assert.Equal(PurchaseResult.Bought, campaign.BuyBasket("ann", Basket(ProductId.Soda), ProductId.Soda));
        Wallet ann = campaign.Find("ann");
        // 1500 - 800 means the level-1 Soda cost 700, and OrderCycle is the campaign's cycle plus
        // one, 2 + 1 = 3.
        Assert.Equal(800, ann.Balance);
        Assert.Equal(3, ann.OrderCycle);
        Assert.Equal(ProductId.Soda, ann.FirstPendingAbility);
        Assert.Equal(PurchaseResult.AlreadyBought, campaign.BuyBasket("ann", Basket(ProductId.Soda)));
        Assert.Equal(PurchaseResult.Limit, campaign.BuyBasket("ann", Basket(ProductId.Water, ProductId.Gum)));

        campaign.SoldOut = ProductId.Water;
        Assert.Equal(PurchaseResult.SoldOut, campaign.BuyBasket("ann", Basket(ProductId.Water)));
        Assert.Equal(800, ann.Balance);

        // The order becomes the active perk when the next cycle starts.
        campaign.AdvanceTo(3);
        Assert.Equal(ProductId.Soda, ann.FirstActiveAbility);
        Assert.Equal(0UL, ann.Pending);
    }
}
