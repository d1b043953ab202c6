using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class ProtocolHandlerTests
{
    [Fact]
    public void ALinkWithACodeGivesItsIdAndCode()
    {
        Assert.True(ProtocolHandler.TryParseLink("zalnono://link/abcdefghijklmnop?code=1234", out var id, out var code));
        Assert.Equal("abcdefghijklmnop", id);
        Assert.Equal("1234", code);
    }
}
