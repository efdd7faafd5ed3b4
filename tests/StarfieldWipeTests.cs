/*
 * Checks that a StarfieldWipe's star, authored at x 960, is drawn at half the output width: 1280
 * for 2560 and 960 for 1920.
 */
using Celeste;
using Xunit;

namespace UltrawideToggle.Tests;

public class StarfieldWipeTests
{
    [Theory]
    [InlineData(2560, "@1280,540")]
    [InlineData(1920, "@960,540")]
    public void StarAuthoredAt960FollowsTheOutputWidth(int width, string star)
    {
        using var host = new ModHost("GameplayAspect: Auto", width, 1080);
        host.Enter().Wipe = new StarfieldWipe();
        Assert.Contains(host.Frame(), line => line.StartsWith("Vertices") && line.EndsWith(star));
    }
}
