using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void CheckWithoutToolbagExitsOneAndWritesTheError()
    {
        string error = Path.Combine(Host.Program, "安装错误.txt");
        // Deleting first means the text checked below comes from this run only.
        File.Delete(error);
        Assert.Equal(1, Host.Run(null, "--check", Host.NewFolder()));
        Assert.Contains("没有找到 toolbag.exe", File.ReadAllText(error));
        // An error file that cannot be written (here a folder stands in its place) still gives exit code 1.
        File.Delete(error);
        // A folder at the error file's path makes writing that file fail, and the finally block
        // removes it again.
        Directory.CreateDirectory(error);
        try { Assert.Equal(1, Host.Run(null, "--check", Host.NewFolder())); }
        finally { Directory.Delete(error); }
    }

    [Theory]
    [InlineData("modern")]
    [InlineData("legacy-a")]
    [InlineData("legacy-b")]
    public void CheckPassesOnEachLayout(string layout)
    {
        Assert.Equal(0, Host.Run(null, "--check", Host.Root(layout)));
    }

    /// <summary>
    /// A fresh HOME with a desktop shortcut to the root's toolbag.exe, in the shell stand-in's form.
    /// </summary>
    static string Desktop(string root, out string shortcut)
    {
        string home = Host.NewFolder();
        shortcut = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName, "Toolbag 5.lnk");
        File.WriteAllText(shortcut, "TargetPath=" + Path.Combine(root, "toolbag.exe") + "\nWorkingDirectory=" + root + "\n");
        return home;
    }

    [Fact]
    public void InstallAndRestoreWithShortcutsAndUninstallKey()
    {
        string root = Host.Root("modern"), font = Host.Font(root, "selawik.slug"), home = Desktop(root, out string shortcut);
        // Both are read before install, so restore is checked against exact bytes.
        byte[] original = File.ReadAllBytes(font), oldShortcut = File.ReadAllBytes(shortcut);
        string created = Path.Combine(home, "Desktop", "游塑汉化 · Toolbag 5.lnk"), starter = Path.Combine(Engine.Folder(root), "BradeRioStart.exe");
        // Under Mono the uninstall key is a values.xml file below the fresh home, so its path is
        // built by hand.
        string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "braderiochinese.toolbag5", "values.xml");
        Assert.Equal(0, Host.Run(home, "--install", root));
        string[] lines = File.ReadAllLines(created);
        Assert.Contains("TargetPath=" + starter, lines);
        Assert.Contains("WorkingDirectory=" + root, lines);
        XElement[] values = XDocument.Load(key).Root.Elements("value").ToArray();
        Assert.Equal(Engine.Folder(root), values.Single(v => (string)v.Attribute("name") == "InstallLocation").Value);
        Assert.Contains("--restore-ui \"" + root + "\"", values.Single(v => (string)v.Attribute("name") == "UninstallString").Value);
        Assert.Contains("TargetPath=" + starter, File.ReadAllLines(shortcut));
        // The backup file stores the shortcut's bytes from before the install as base64.
        Assert.Equal(oldShortcut, System.Convert.FromBase64String(XDocument.Load(Path.Combine(Engine.Folder(root), "shortcut-backups.xml")).Root.Element("Shortcut").Value));
        Assert.Equal(0, Host.Run(home, "--restore", root));
        Assert.Equal(oldShortcut, File.ReadAllBytes(shortcut));
        Assert.False(File.Exists(created));
        Assert.False(File.Exists(key));
        Assert.Equal(original, File.ReadAllBytes(font));
    }

    [Fact]
    public void RestoreLeavesAShortcutChangedSinceTheInstall()
    {
        string root = Host.Root("legacy-b"), home = Desktop(root, out string shortcut);
        Assert.Equal(0, Host.Run(home, "--install", root));
        // A change made after install must survive restore, while the backup still records the
        // shortcut's path.
        File.AppendAllText(shortcut, "Description=changed\n");
        byte[] changed = File.ReadAllBytes(shortcut);
        Assert.Equal(0, Host.Run(home, "--restore", root));
        Assert.Equal(changed, File.ReadAllBytes(shortcut));
        Assert.Equal(shortcut, (string)XDocument.Load(Path.Combine(Engine.Folder(root), "shortcut-backups.xml")).Root.Element("Shortcut").Attribute("path"));
    }
}
