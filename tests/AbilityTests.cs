using Xunit;

namespace ZabkowySklep.Tests;

public class AbilityTests
{
    [Fact]
    public void ASodaCanThrownOntoOpenFloorLands()
    {
        using var session = new Session();
        session.Buy("Soda I");
        string shown = session.Run("land Experimentation", "key f1", "frames 60");
        Assert.DoesNotContain("nowhere for the can", shown);
        Assert.Contains("Slop-Cola 0/1", shown);
    }
}
