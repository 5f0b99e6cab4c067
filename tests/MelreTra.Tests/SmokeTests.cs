namespace MelreTra.Tests;

public class SmokeTests
{
    [Fact]
    public void Runs() => Assert.Equal(Fix64.One, Fix64.Parse("1"));
}
