using Xunit;

public class RuleTests
{
    [Fact]
    public void IsNewerVersionComparesCanonicalVersions()
    {
        Assert.True(UpdateClient.IsNewerVersion("1.10.0", "1.9.0"));
    }
}
