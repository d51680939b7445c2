using Xunit;

namespace digitalSignage.Tests;

public class ServiceTests
{
    [Fact]
    public void Ping_and_version_answer()
    {
        var c = new Client();
        Assert.Equal("ok", c.M("ping", ""));
        var v = c.Q("version", "");
        Assert.Equal("ok", (string?)v["msg"]);
        Assert.Equal("1.0.0.0", (string?)v["data"]);
    }
}
