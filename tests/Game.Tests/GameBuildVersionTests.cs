using Xunit;

public class GameBuildVersionTests
{
    [Theory]
    [InlineData("ver 2.0", "2.0")]
    [InlineData("  VER1.4 ", "1.4")]
    [InlineData("1.5", "1.5")]
    [InlineData("ver", "1.3")]
    [InlineData("   ", "1.3")]
    [InlineData(null, "1.3")]
    public void DisplayTextBecomesTheVersionWithoutItsPrefixOrFallsBack(string displayText, string expected)
    {
        GameBuildVersion.SetFromDisplayText(displayText);

        Assert.Equal(expected, GameBuildVersion.Current);
    }
}
