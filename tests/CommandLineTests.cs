using System.IO;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void CheckWithoutToolbagExitsOneAndWritesTheError()
    {
        string error = Path.Combine(Host.Program, "安装错误.txt");
        File.Delete(error);
        Assert.Equal(1, Host.Run(null, "--check", Host.NewFolder()));
        Assert.Contains("没有找到 toolbag.exe", File.ReadAllText(error));
    }

    [Theory]
    [InlineData("modern")]
    [InlineData("legacy-a")]
    [InlineData("legacy-b")]
    public void CheckPassesOnEachLayout(string layout)
    {
        Assert.Equal(0, Host.Run(null, "--check", Host.Root(layout)));
    }
}
