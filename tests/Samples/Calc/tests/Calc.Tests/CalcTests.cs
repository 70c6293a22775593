/*
 * Two xUnit facts that the Calc sample carries as its own test project.
 */
using Xunit;

public class CalcTests
{
    [Fact]
    public void Adds() => Assert.Equal(4, 2 + 2);

    [Fact]
    public void Divides() => Assert.Equal(3.5, 7 / 2);
}
