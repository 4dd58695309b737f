/*
 * Deploys, puts two sights in the ruck, then drives the mod screen from the primary slot: mount,
 * swap, detach and return, checking after each step where each sight sits.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Weapon mods (job 22): "• MODIFICATIONS", MOUNT, SWAP, detach.</summary>
public class ModTests
{
    [Fact] public void MountPutsARuckAttachmentOnTheWeaponAndDetachingReturnsIt() => Isolation.Run(typeof(ModTests), nameof(MountAndDetach));
    static void MountAndDetach()
    {
        var play = Field.Deploy();
        // Two sights picked up on the way (the server hands a picked-up item over this way).
        Field.Inv.GrantDirectItem("Red Dot Sight", -1, true, -1, "", "", false);
        Field.Inv.GrantDirectItem("4x ACOG Scope", -1, true, -1, "", "", false);
        var redDot = Field.InRuck("Red Dot Sight");
        var acog = Field.InRuck("4x ACOG Scope");
        var weapon = Field.Inv.equippedPrimary;

        play.Do("key Tab");
        // Button 1 on the primary slot leads to the MODIFICATIONS entry; MOUNT then puts the red
        // dot, granted first, on the weapon.
        play.Do(Field.MouseAt(Field.PrimarySlot()), "down 1", "up 1", "click • MODIFICATIONS", "click MOUNT");

        Assert.Same(redDot, weapon.attachments.Values.Single());
        Assert.DoesNotContain(redDot, Field.Inv.backpackItems);
        Assert.Contains("MOUNTED", play.Screen);

        // SWAP puts the ACOG in place of the red dot and sends the red dot back to the ruck, so
        // the weapon keeps exactly one attachment.
        play.Do("click SWAP");
        Assert.Same(acog, weapon.attachments.Values.Single());
        Assert.Contains(redDot, Field.Inv.backpackItems);

        // Button 0 on the drawn MOUNTED entry detaches the ACOG, leaving both sights in the ruck.
        play.Do(Field.MouseAt(Field.Drawn("MOUNTED")), "down 0", "up 0");
        Assert.Empty(weapon.attachments);
        Assert.Contains(acog, Field.Inv.backpackItems);
        Assert.Contains(redDot, Field.Inv.backpackItems);

        play.Do("click RETURN TO RUCK");
        Assert.True(TacticalInventoryUI.IsLocalOpen);
        Assert.False(TacticalModUI.IsLocalOpen);
    }
}
