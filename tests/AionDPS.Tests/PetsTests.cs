using AionDPS.Aion2.Pets;

namespace AionDPS.Tests;

public class PetsTests
{
    [Fact]
    public void SelfCheckPasses() => Assert.True(PetCollectionSelfCheck.Run());
}
