using System.Diagnostics;
using System.IO;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void CheckWithoutToolbagExitsOneAndWritesTheError()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string error = Path.Combine(Path.GetDirectoryName(typeof(Engine).Assembly.Location), "安装错误.txt");
        File.Delete(error);
        using (Process process = Process.Start(new ProcessStartInfo("mono", "Package.exe --check \"" + folder + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(error) }))
        {
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
        }
        Assert.Contains("没有找到 toolbag.exe", File.ReadAllText(error));
    }
}
