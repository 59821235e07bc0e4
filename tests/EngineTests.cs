/*
 * Tests Engine's install and restore on Toolbag folders built by Host.Root. A normal install
 * replaces a font with the Chinese font, backs up the original, and writes payloads, a hook
 * profile and an installation.xml record. A restore puts the original font back and removes the
 * folder. The refusal tests first set up one condition that must stop the call. They then snapshot
 * every file and check that the thrown IOException left that snapshot unchanged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class EngineTests
{
    [Fact]
    public void InstallAndRestoreModern()
    {
        string root = Host.Root("modern"), folder = Engine.Folder(root), font = Host.Font(root, "selawik.slug");
        // The Chinese font is read from the layout before installing, because Install must copy
        // exactly these bytes over selawik.slug.
        byte[] original = File.ReadAllBytes(font), chinese = File.ReadAllBytes(Host.Font(root, "notosans_chinese.slug"));
        Engine.Install(root, false);
        Assert.Equal(chinese, File.ReadAllBytes(font));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(folder, "selawik.original")));
        foreach (string name in Engine.Payloads) Assert.True(File.Exists(Path.Combine(folder, name)), name);
        // The stored profile must match, byte for byte, what Compatibility.Profile derives from
        // the host executable.
        Assert.Equal(Compatibility.Profile(Path.Combine(root, "toolbag.exe")), File.ReadAllBytes(Path.Combine(folder, "hook-profile.bin")));
        XElement record = XDocument.Load(Path.Combine(folder, "installation.xml")).Root;
        Assert.Equal(root, (string)record.Attribute("root"));
        Assert.Equal(Engine.Hash(Path.Combine(root, "toolbag.exe")), (string)record.Attribute("host"));
        Assert.Equal("selawik.slug", (string)record.Element("Fonts").Element("Font").Attribute("name"));
        // Restore must write the backup back over the font and delete the whole folder, including
        // the record and the payloads.
        Engine.Restore(root, false);
        Assert.Equal(original, File.ReadAllBytes(font));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void InstallLegacyWritesTheEmbeddedChineseFont()
    {
        string root = Host.Root("legacy-a");
        Engine.Install(root, false);
        byte[] segoe = File.ReadAllBytes(Host.Font(root, "segoeui.slug"));
        // In the legacy layout the Chinese font comes from a resource embedded in Engine's
        // assembly, and both segoeui and arial receive the same bytes.
        using (Stream resource = typeof(Engine).Assembly.GetManifestResourceStream("BradeRioNotoSC.slug"))
        using (MemoryStream embedded = new MemoryStream()) { resource.CopyTo(embedded); Assert.Equal(embedded.ToArray(), segoe); }
        Assert.Equal(segoe, File.ReadAllBytes(Host.Font(root, "arial.slug")));
    }

    /// <summary>
    /// Every file under the root with its hash, to show that a refused run changed nothing.
    /// </summary>
    static Dictionary<string, string> Snapshot(string root)
    {
        // Keys are full paths and values are Engine.Hash of each file, so comparing two snapshots
        // fails on any added, removed or changed file.
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(path => path, Engine.Hash);
    }

    /// <summary>
    /// XOR with 0xFF flips every bit of the byte at offset 100, so the result always differs from
    /// the file. Files shorter than 101 bytes throw IndexOutOfRangeException.
    /// </summary>
    static byte[] Changed(string path) { byte[] bytes = File.ReadAllBytes(path); bytes[100] ^= 0xFF; return bytes; }

    [Theory]
    [InlineData("payload", "汉化文件已被手动修改，未覆盖：translations.ysd")]
    [InlineData("font", "当前字体已被其他程序修改，请先恢复后再安装：selawik.slug")]
    [InlineData("unknown", "汉化目录中已有未知文件，未覆盖。")]
    [InlineData("link", "目标路径含有链接，请选择实际安装目录：")]
    [InlineData("running", "请保存工程并关闭 Toolbag，再安装或恢复汉化。")]
    public void InstallRefusesAndTouchesNothing(string change, string message)
    {
        string root = Host.Root("modern"), folder = Engine.Folder(root), font = Host.Font(root, "selawik.slug");
        Process running = null;
        // The payload and font cases first run a good install, so that the folder holds a record
        // and backup for the second Install to check against.
        switch (change)
        {
            case "payload": Engine.Install(root, false); File.AppendAllText(Path.Combine(folder, "translations.ysd"), "edited"); break;
            case "font": Engine.Install(root, false); File.WriteAllBytes(font, Changed(Path.Combine(folder, "selawik.original"))); break;
            case "unknown": Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine"); break;
            case "link":
                Directory.Move(Path.Combine(root, "data", "gui"), Path.Combine(root, "gui"));
                // This leaves data/gui as a symbolic link to the moved folder. It needs the ln
                // tool, so the case only runs on a Unix-like system.
                Process.Start("ln", "-s \"" + Path.Combine(root, "gui") + "\" \"" + Path.Combine(root, "data", "gui") + "\"").WaitForExit();
                break;
            // Running the copied sleep with 60 keeps a process at the host's path alive for a
            // minute while Install runs.
            case "running": File.Copy("/bin/sleep", Path.Combine(root, "toolbag.exe"), true); running = Process.Start(Path.Combine(root, "toolbag.exe"), "60"); break;
        }
        // The snapshot is taken after setup, so only changes made by the refused Install can make
        // the final comparison fail.
        Dictionary<string, string> before = Snapshot(root);
        try { Assert.Contains(message, Assert.Throws<IOException>(() => Engine.Install(root, false)).Message); }
        finally { running?.Kill(); }
        Assert.Equal(before, Snapshot(root));
    }

    [Fact]
    public void UpgradeAfterAnUpdateTakesTheNewFontAsOriginal()
    {
        string root = Host.Root("modern"), exe = Path.Combine(root, "toolbag.exe"), font = Host.Font(root, "selawik.slug");
        // The updated font is derived before the first install, because that install overwrites
        // selawik.slug with the Chinese font.
        byte[] update = Changed(font);
        Engine.Install(root, false);
        // An update: one byte in the free end of .text, and a new selawik.slug.
        byte[] image = File.ReadAllBytes(exe); image[0x5FF] = 0x90; File.WriteAllBytes(exe, image);
        File.WriteAllBytes(font, update);
        Engine.Install(root, false);
        // The second install must adopt the updated font as the new original rather than keep the
        // first backup.
        Assert.Equal(update, File.ReadAllBytes(Path.Combine(Engine.Folder(root), "selawik.original")));
        XElement record = XDocument.Load(Path.Combine(Engine.Folder(root), "installation.xml")).Root;
        Assert.Equal(Engine.Hash(exe), (string)record.Attribute("host"));
        Assert.Equal(Engine.Hash(Path.Combine(Engine.Folder(root), "selawik.original")), (string)record.Attribute("originalFont"));
    }

    [Theory]
    [InlineData("backup", "原版字体备份不匹配，未恢复：selawik.original")]
    [InlineData("root", "安装记录不匹配，未修改文件。")]
    public void RestoreRefusesAndTouchesNothing(string change, string message)
    {
        string root = Host.Root("modern"), folder = Engine.Folder(root);
        Engine.Install(root, false);
        if (change == "backup") File.WriteAllBytes(Path.Combine(folder, "selawik.original"), Changed(Path.Combine(folder, "selawik.original")));
        else { XDocument record = XDocument.Load(Path.Combine(folder, "installation.xml")); record.Root.SetAttributeValue("root", Host.NewFolder()); record.Save(Path.Combine(folder, "installation.xml")); }
        Dictionary<string, string> before = Snapshot(root);
        Assert.Contains(message, Assert.Throws<IOException>(() => Engine.Restore(root, false)).Message);
        Assert.Equal(before, Snapshot(root));
    }
}
