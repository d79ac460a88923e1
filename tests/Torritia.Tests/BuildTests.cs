namespace Torritia.Tests;

public class BuildTests
{
    [Fact]
    public void SelfTestPasses()
    {
        var c = new Checks();
        CoreChecks.Run(c);
        Assert.Empty(c.Lines);
    }
}
