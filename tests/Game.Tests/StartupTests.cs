/*
 * Runs every before-scene-load hook in the game assembly, then loads Top, the way a player build
 * starts. The test checks for a main camera and that every mouse is disabled. It then reads the
 * scene's text description to find an inactive smoke pool with 96 pooled effects made in advance.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class StartupTests
{
    [Fact]
    public void StartLikeTheHostPrewarmsSmokePoolDisablesMiceAndLoadsTop()
    {
        StandInRuntime.Reset();
        Scenes.Register();
        StandInRuntime.RunBeforeSceneLoadMethods(typeof(GameBuildVersion).Assembly);
        SceneManager.LoadScene("Top");
        StandInRuntime.Frame();

        Assert.Equal("Top", SceneManager.GetActiveScene().name);
        Assert.NotNull(Camera.main);
        Assert.All(InputSystem.devices.OfType<Mouse>(), mouse => Assert.False(mouse.enabled));
        string scene = StandInRuntime.DescribeScene();
        Assert.Contains("Smoke Effect Pool (inactive)", scene);
        // Counts each "Pooled Smoke Effect" entry in the description, so exactly 96 pooled objects
        // are expected.
        Assert.Equal(96, Regex.Matches(scene, "Pooled Smoke Effect").Count);
    }
}
