/*
 * Checks that ComputeMd5Hex returns lowercase hex and that GetVersion is canonical Version text.
 */
using Xunit;

public class BuildInfoTests
{
    [Fact]
    public void Md5HexIsLowercaseHexOfUtf8Text()
    {
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", BuildInfo.ComputeMd5Hex("hello"));
        Assert.Equal(System.Version.Parse(BuildInfo.GetVersion()).ToString(), BuildInfo.GetVersion());
    }
}
