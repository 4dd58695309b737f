/*
 * Drives the field shop through the player's commands: two medkits go into the cart and are
 * ordered, then the balance and the delivered crate are checked, and a later order with too little
 * money must be refused and change nothing. The price is read from the card as it is drawn on
 * screen, so it is the price the player sees.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The field shop (job 21): SHOP, add to cart, CONFIRM ORDER with the balance checked, delivery crate.</summary>
public class ShopTests
{
    [Fact] public void ConfirmOrderChargesAndDeliversTheCrateAndIsRefusedWithoutTheMoney() => Isolation.Run(typeof(ShopTests), nameof(ConfirmOrder));
    static void ConfirmOrder()
    {
        var play = Field.Deploy().Do("key Tab", "click SHOP", "click MEDKITS", "click MEDICAL SUPPLIES");
        var medkit = SceneBuilder.Assets.FindItem("IFAK Medkit");
        int money = EconomyManager.Profile.totalMoney;
        int price = Price(medkit);
        string add = "click ADD TO CART ($" + price + ")";

        play.Do(add, add);
        Assert.Contains("QTY: x2", play.Screen);
        play.Do("click CONFIRM ORDER", "wait 120");

        // Each add puts one medkit in the cart, so the order charges twice the price; for example,
        // 500 with a 120 medkit leaves 260.
        Assert.Equal(money - 2 * price, EconomyManager.Profile.totalMoney);
        Assert.Contains("ORDER PLACED. AWAIT AIRDROP.", play.Screen);
        var crate = Crates().Single();
        Assert.True(crate.isSearchable.Value);
        Assert.Equal(new[] { medkit.itemName, medkit.itemName }, crate.storedItems.Select(s => s.itemName));
        Assert.InRange(crate.transform.position.y, -0.5f, 0.5f); // landed on the road

        EconomyManager.Profile.totalMoney = price - 1; // spent down to less than one medkit
        play.Do(add, "click CONFIRM ORDER");

        Assert.Contains("INSUFFICIENT FUNDS", play.Screen);
        Assert.Equal(price - 1, EconomyManager.Profile.totalMoney);
        Assert.Single(Crates());
        Assert.Contains("MANIFEST CART (1)", play.Screen);
    }

    static int Price(ItemData item)
    {
        // The card's price badge, as the shop draws it.
        var title = Field.Drawn(item.itemName.ToUpper());
        // The badge is a box whose text starts with '$', drawn to the right of the title and
        // within 60 units of it vertically; the number after the '$' is the price.
        var badge = UnityEngine.StandIn.GuiRecord.LastFrame.First(g => g.Kind == "Box" && g.Text.StartsWith("$") && Mathf.Abs(g.Rect.y - title.y) < 60f && g.Rect.x > title.x);
        return int.Parse(badge.Text.Substring(1));
    }

    static LootContainer[] Crates() =>
        Object.FindObjectsByType<LootContainer>(FindObjectsSortMode.None).Where(c => c.containerName == "MIL-TEC DELIVERY").ToArray();
}
