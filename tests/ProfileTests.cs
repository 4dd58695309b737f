/*
 * Checks that rebinding an action replaces its single entry with the newer key, and that unbound
 * actions return the given default.
 */
using Xunit;

public class ProfileTests
{
    [Fact]
    public void RebindingAnActionUpdatesItsOneEntry()
    {
        var profile = new PlayerProfileData();
        profile.SetKeyBinding("Jump", 32);
        profile.SetKeyBinding("Jump", 99);

        Assert.Single(profile.keyBindings);
        Assert.Equal(99, profile.GetKeyBinding("Jump", 0));
        Assert.Equal(7, profile.GetKeyBinding("Reload", 7));
    }
}
