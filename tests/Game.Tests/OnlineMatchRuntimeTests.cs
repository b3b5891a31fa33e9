/*
 * Tests the static match settings the lobby fills in. It checks colour lookup by index, which
 * falls back to white outside the list, and the "Gaming" option, whose colour changes with time.
 * It also checks that the player list is replaced on each set and that Reset puts the defaults
 * back. The state is static and shared, so the last test clears the list and resets it.
 */
using UnityEngine;
using Xunit;

public class OnlineMatchRuntimeTests
{
    [Fact]
    public void ColourIndexResolvesToItsOptionOrWhiteOutsideTheList()
    {
        Assert.Equal("Red", OnlineMatchRuntime.AvailableColors[1].Name);
        Assert.Equal(OnlineMatchRuntime.AvailableColors[1].Value, OnlineMatchRuntime.ResolveColor(1));
        Assert.Equal(Color.white, OnlineMatchRuntime.ResolveColor(-1));
        // Count is one past the last index, so it falls outside the list just as -1 does.
        Assert.Equal(Color.white, OnlineMatchRuntime.ResolveColor(OnlineMatchRuntime.AvailableColors.Count));
    }

    [Fact]
    public void GamingColourIsTheLastOptionAndCyclesItsHueWithTime()
    {
        Assert.Equal("Gaming", OnlineMatchRuntime.AvailableColors[OnlineMatchRuntime.GamingColorIndex].Name);
        Assert.True(OnlineMatchRuntime.IsGamingColorIndex(11));

        Color atTwo = OnlineMatchRuntime.GetGamingColor(2f);
        Assert.Equal(Color.HSVToRGB(0.7f, 0.95f, 1f), atTwo);
        Assert.Equal(1f, atTwo.a);
        Assert.Equal(OnlineMatchRuntime.GetGamingColor(0f), OnlineMatchRuntime.GetGamingColor(1f / 0.35f));
    }

    [Fact]
    public void PlayersAreReplacedInOrderAndResetRestoresTheDefaults()
    {
        OnlineMatchRuntime.SetPlayers(new[]
        {
            new OnlineMatchRuntime.PlayerInfo("p2", "Bea", 3),
            new OnlineMatchRuntime.PlayerInfo("p1", "Abe", 0)
        }, null);
        // The second call replaces the list instead of adding to it, so Bea and Abe are gone.
        OnlineMatchRuntime.SetPlayers(new[] { new OnlineMatchRuntime.PlayerInfo("p3", "Cy", 2) }, "p3");
        Assert.Equal(new[] { "p3" }, System.Linq.Enumerable.Select(OnlineMatchRuntime.Players, p => p.PlayerId));
        Assert.Equal(OnlineMatchRuntime.AvailableColors[2].Value, OnlineMatchRuntime.Players[0].ResolveColor());
        Assert.Equal("p3", OnlineMatchRuntime.LocalPlayerId);

        // A null list gives an empty list, and a null local id gives an empty string, not null.
        OnlineMatchRuntime.SetPlayers(null, null);
        Assert.Empty(OnlineMatchRuntime.Players);
        Assert.Equal(string.Empty, OnlineMatchRuntime.LocalPlayerId);

        OnlineMatchRuntime.RoundCount = 5;
        OnlineMatchRuntime.IsHost = true;
        OnlineMatchRuntime.Reset();
        Assert.Equal(3, OnlineMatchRuntime.RoundCount);
        Assert.False(OnlineMatchRuntime.IsHost);
    }
}
