using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class CompatibilityTests
{
    // The stand-in image keeps .text at RVA 0x1000 and file offset 0x400, .rdata at 0x600 with the
    // vtable's slots at 0x648 (a text function) and 0x650 (the function calling all three).
    const int Text = 0x400, Rdata = 0x600;

    static int Find(byte[] image, byte[] needle)
    {
        for (int at = 0; ; at++) if (new ArraySegment<byte>(image, at, needle.Length).SequenceEqual(needle)) return at;
    }

    static void Call(byte[] image, int at, int target) { image[at] = 0xE8; BitConverter.GetBytes(target - (at + 5)).CopyTo(image, at + 1); }

    [Theory]
    [InlineData("machine", "需要 Windows 64 位程序")]
    [InlineData("version", "请选择 Marmoset Toolbag 5.0 系列的 Windows 64 位版本。")]
    [InlineData("product", "请选择 Marmoset Toolbag 5.0 系列的 Windows 64 位版本。")]
    [InlineData("twice", "文字函数 1 出现多个候选位置")]
    [InlineData("callee", "文字绘制与测量函数的调用关系不匹配")]
    [InlineData("ret", "文字函数的空值分支不正确")]
    [InlineData("no caller", "文字类型的绘制与测量调用关系不匹配")]
    [InlineData("two callers", "文字类型的绘制与测量调用关系不匹配")]
    public void ProfileRefuses(string change, string message)
    {
        string exe = Path.Combine(Host.Root("modern"), "toolbag.exe");
        byte[] image = File.ReadAllBytes(exe), profile = Compatibility.Profile(exe);
        int[] functions = new int[3];
        for (int i = 0; i < 3; i++) functions[i] = BitConverter.ToInt32(profile, 12 + 52 * i) - 0x1000 + Text;
        switch (change)
        {
            case "machine": image[0x44] = 0x4C; image[0x45] = 0x01; break;
            case "version": image[Find(image, BitConverter.GetBytes(0xFEEF04BD)) + 10] = 4; break;
            case "product": image[Find(image, Encoding.Unicode.GetBytes("Marmoset Toolbag"))] = (byte)'N'; break;
            // A copy of the first function in the free bytes at the end of .text.
            case "twice": Array.Copy(image, functions[0], image, Rdata - 64, 64); break;
            // Function 1's call at offset 39 moved one byte past the shared callee.
            case "callee": Call(image, functions[1] + 39, BitConverter.ToInt32(image, functions[1] + 40) + functions[1] + 44 + 1); break;
            case "ret": image[Text] = 0xCC; break;
            case "no caller": Array.Clear(image, Rdata + 0x50, 8); break;
            case "two callers":
                for (int i = 0; i < 3; i++) Call(image, functions[2] + 64 + 5 * i, functions[i]);
                BitConverter.GetBytes(0x140000000L + functions[2] - Text + 0x1000).CopyTo(image, Rdata + 0x48);
                break;
        }
        File.WriteAllBytes(exe, image);
        Assert.Contains(message, Assert.Throws<IOException>(() => Compatibility.Profile(exe)).Message);
    }
}
