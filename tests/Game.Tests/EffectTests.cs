using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class EffectTests
{
    public EffectTests()
    {
        StandInRuntime.Reset();
        SceneManager.RegisterScene("Empty", () => { });
        StandInRuntime.RunBeforeSceneLoadMethods(typeof(GameBuildVersion).Assembly);
        SceneManager.LoadScene("Empty");
        StandInRuntime.Frame();
    }

    private static int PooledSmokeCount() => Regex.Matches(StandInRuntime.DescribeScene(), "Pooled Smoke Effect").Count;

    [Fact]
    public void PrewarmingAgainRefillsOnlyTheEntriesDestroyedWithTheScene()
    {
        StandInRuntime.RunBeforeSceneLoadMethods(typeof(GameBuildVersion).Assembly);
        Assert.Equal(96, PooledSmokeCount());

        SceneManager.LoadScene("Empty");
        StandInRuntime.Frame();
        Assert.Equal(0, PooledSmokeCount());
        StandInRuntime.RunBeforeSceneLoadMethods(typeof(GameBuildVersion).Assembly);

        Assert.Equal(96, PooledSmokeCount());
    }

    [Fact]
    public void ImpactSmokeIsRentedFromThePoolSizedByRadiusAndReturnedAfterItsLifetime()
    {
        SmokeEffect2D.SpawnImpact(new Vector2(2f, 1f), 0.5f);
        SmokeEffect2D impact = Object.FindObjectsByType<SmokeEffect2D>(FindObjectsSortMode.None).Single();
        Assert.Equal("Impact Smoke", impact.name);
        Assert.Equal(new Vector3(2f, 1f, 0f), impact.transform.position);
        ParticleSystem particles = impact.GetComponent<ParticleSystem>();
        Assert.True(particles.isPlaying);
        Assert.Equal(16, particles.main.maxParticles);

        StandInRuntime.RunSeconds(10.4f);
        Assert.True(impact.gameObject.activeInHierarchy);
        StandInRuntime.RunSeconds(0.2f);
        Assert.False(impact.gameObject.activeInHierarchy);
    }

    [Theory]
    [InlineData(100, 100, 0)]
    [InlineData(70, 100, 1)]
    [InlineData(25, 100, 2)]
    [InlineData(-5, 100, 3)]
    [InlineData(0, 0, 0)]
    public void DamageCracksShowOneMorePerThirtyPercentLost(int hp, int maxHp, int expectedCracks)
    {
        var player = new GameObject("Player");
        PlayerDamageCracks2D cracks = player.AddComponent<PlayerDamageCracks2D>();

        cracks.UpdateForHealth(hp, maxHp);

        Assert.Equal(expectedCracks, cracks.GetComponentsInChildren<LineRenderer>().Count(line => line.enabled));
    }

    [Fact]
    public void NukeWhiteoutSurvivesASceneChangeAndStaysSingle()
    {
        NukeWhiteoutEffect2D.Trigger();
        NukeWhiteoutEffect2D flash = Object.FindFirstObjectByType<NukeWhiteoutEffect2D>();
        SceneManager.LoadScene("Empty");
        StandInRuntime.Frame();
        Assert.True(flash != null);

        new GameObject("Second flash").AddComponent<NukeWhiteoutEffect2D>();
        StandInRuntime.Frame();

        Assert.Same(flash, Object.FindObjectsByType<NukeWhiteoutEffect2D>(FindObjectsSortMode.None).Single());
    }
}
