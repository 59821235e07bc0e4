using System.IO;
using System.Xml.Linq;
using Xunit;

public class EngineTests
{
    [Fact]
    public void InstallAndRestoreModern()
    {
        string root = Host.Root("modern"), folder = Engine.Folder(root), font = Host.Font(root, "selawik.slug");
        byte[] original = File.ReadAllBytes(font), chinese = File.ReadAllBytes(Host.Font(root, "notosans_chinese.slug"));
        Engine.Install(root, false);
        Assert.Equal(chinese, File.ReadAllBytes(font));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(folder, "selawik.original")));
        foreach (string name in Engine.Payloads) Assert.True(File.Exists(Path.Combine(folder, name)), name);
        Assert.Equal(Compatibility.Profile(Path.Combine(root, "toolbag.exe")), File.ReadAllBytes(Path.Combine(folder, "hook-profile.bin")));
        XElement record = XDocument.Load(Path.Combine(folder, "installation.xml")).Root;
        Assert.Equal(root, (string)record.Attribute("root"));
        Assert.Equal(Engine.Hash(Path.Combine(root, "toolbag.exe")), (string)record.Attribute("host"));
        Assert.Equal("selawik.slug", (string)record.Element("Fonts").Element("Font").Attribute("name"));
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
        using (Stream resource = typeof(Engine).Assembly.GetManifestResourceStream("BradeRioNotoSC.slug"))
        using (MemoryStream embedded = new MemoryStream()) { resource.CopyTo(embedded); Assert.Equal(embedded.ToArray(), segoe); }
        Assert.Equal(segoe, File.ReadAllBytes(Host.Font(root, "arial.slug")));
    }
}
