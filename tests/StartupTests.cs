// Start-up: the plug-in starts as the loader starts it, every patch class applies and Awake runs to its end.
using Xunit;

public class StartupTests
{
    [Fact]
    public void PluginStartsWithEveryPatchClassApplied()
    {
        Assert.DoesNotContain("FAILED and was SKIPPED", Game.StartupLog);
        Assert.NotNull(ConsoleScript.SearchExact("prosthetics"));   // registered by Awake's last steps
    }
}
