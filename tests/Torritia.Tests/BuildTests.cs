/*
 * Checks that CoreChecks reports no lines, and that a saved language of ko reaches Lang and
 * Phase's words through Program.UseLanguage.
 */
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

    [Fact]
    public void AChosenLanguageReachesTheProgramsWords()
    {
        using var home = new Home();
        new Settings { Language = "ko" }.Save(home.Paths);
        // Lang keeps the language it is given, so finally puts it back to English for the tests
        // after.
        try
        {
            Program.UseLanguage(home.Paths);
            Assert.Equal("ko", Lang.Code);
            Assert.Equal("이 PC는 아직 서버가 아닙니다", new Phase.NotPaired().Line);
        }
        finally { Lang.Use("en"); }
    }
}
