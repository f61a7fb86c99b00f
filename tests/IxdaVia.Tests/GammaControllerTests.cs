/*
 * Pins the colour temperature arithmetic: scenario base kelvins, the drop from the base as use
 * builds up, and the warmth fraction.
 */
using Xunit;

namespace IxdaVia.Tests;

public class GammaControllerTests
{
    [Fact]
    public void ScenarioKelvinsAndNightMode()
    {
        Assert.Equal(5800, GammaController.GetScenarioKelvin("A", false));
        Assert.Equal(5200, GammaController.GetScenarioKelvin("B", false));
        Assert.Equal(4800, GammaController.GetScenarioKelvin("C", false));
        Assert.Equal(5500, GammaController.GetScenarioKelvin("D", false));
        Assert.Equal(5200, GammaController.GetScenarioKelvin("unknown", false));
        // Night mode takes 800 K off.
        Assert.Equal(4000, GammaController.GetScenarioKelvin("C", true));
        Assert.Equal(5000, GammaController.GetScenarioKelvin("A", true));
    }

    [Fact]
    public void FinalKelvinFollowsUse()
    {
        // With TempEnabled false the result is 6500 K, whatever the base and use.
        Assert.Equal(6500, GammaController.ComputeFinalKelvin(5800, 30, 45, false));
        Assert.Equal(5800, GammaController.ComputeFinalKelvin(5800, 0, 45, true));
        // Half the threshold takes 600 K off and double it 1200 K, so 5800 becomes 5200 and 4600.
        Assert.Equal(5200, GammaController.ComputeFinalKelvin(5800, 22.5, 45, true));
        Assert.Equal(4600, GammaController.ComputeFinalKelvin(5800, 90, 45, true));
        // A threshold of 0 counts as 1 minute instead of dividing by zero.
        Assert.Equal(5200, GammaController.ComputeFinalKelvin(5800, 0.5, 0, true));
    }

    [Fact]
    public void WarmthFollowsUseAndNightMode()
    {
        // Warmth is 0.35 at half the threshold and 0.7 at twice it; night mode adds 0.2, and
        // TempEnabled false gives 0.
        Assert.Equal(0.35, GammaController.ComputeWarmth(22.5, 45, true, false), 6);
        Assert.Equal(0.7, GammaController.ComputeWarmth(90, 45, true, false), 6);
        Assert.Equal(0.9, GammaController.ComputeWarmth(90, 45, true, true), 6);
        Assert.Equal(0, GammaController.ComputeWarmth(90, 45, false, true));
    }
}
