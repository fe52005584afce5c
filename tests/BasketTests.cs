/*
 * Checks a ShopBasket on its own: a second Put for a product replaces its level, and FirstAbility
 * holds the earliest ability product in the basket, moves on when that one is removed and is None
 * when no ability product is left.
 */
using Xunit;

namespace ZabkowySklep.Tests;

public class BasketTests
{
    [Fact]
    public void BasketKeepsOneLevelPerProductAndMovesTheFirstAbilitySlot()
    {
        Product water = Product.Find(ProductId.Water), soda = Product.Find(ProductId.Soda), chalk = Product.Find(ProductId.Chalk);
        var basket = new ShopBasket();
        basket.Put(water, 2);                       // no ability: the slot stays empty
        Assert.Equal(ProductId.None, basket.FirstAbility);
        basket.Put(chalk, 1);
        basket.Put(soda, 3);
        basket.Put(soda, 1);                        // a second Put replaces the level
        Assert.Equal(ProductId.Chalk, basket.FirstAbility);
        Assert.Equal(1, soda.LevelIn(basket.Items));
        Assert.Equal(3, Product.Count(basket.Items));
        // The expected total is 3000, the sum of three amounts scaled by 100.
        Assert.Equal((18 + 5 + 7) * 100, Product.Total(basket.Items));

        basket.Remove(chalk);                       // the slot moves to the next ability in catalogue order
        Assert.Equal(ProductId.Soda, basket.FirstAbility);
        Assert.Equal(0, chalk.LevelIn(basket.Items));
        basket.Remove(soda);
        Assert.Equal(ProductId.None, basket.FirstAbility);
        Assert.Equal(2, water.LevelIn(basket.Items));
    }
}
