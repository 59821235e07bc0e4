/*
 * Stand-in for a Toolbag 5 install folder, for tests and tries; it is not the host program.
 * `mono ToolbagStandIn.exe <folder> modern|legacy-a|legacy-b` writes toolbag.exe and the layout's
 * fonts under data/gui/font. toolbag.exe is a PE32+ AMD64 image written byte by byte, not a runnable
 * program: an executable .text holding the layout's three text functions, laid out from
 * Compatibility's own patterns, and a function that calls all three; .rdata with the text class's
 * type descriptor, complete object locator and vtable; .pdata with an entry for every function; and
 * .rsrc with a version resource for Marmoset Toolbag 5.0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

public static class StandIn
{
    const ulong Base = 0x140000000;
    const uint Text = 0x1000, Rdata = 0x2000, Pdata = 0x3000, Rsrc = 0x4000, Alignment = 0x200;

    public static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: mono ToolbagStandIn.exe <folder> modern|legacy-a|legacy-b"); return 2; }
        Write(args[0], args[1]);
        return 0;
    }

    public static void Write(string folder, string layout)
    {
        string field = layout == "modern" ? "Modern" : layout == "legacy-a" ? "LegacyA" : layout == "legacy-b" ? "LegacyB" : throw new ArgumentException("unknown layout: " + layout);
        string[] patterns = (string[])typeof(Compatibility).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        string fonts = Directory.CreateDirectory(Path.Combine(folder, "data", "gui", "font")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "toolbag.exe"), Image(patterns, layout == "modern"));
        foreach (string name in layout == "modern" ? new[] { "selawik.slug", "notosans_chinese.slug" } : new[] { "segoeui.slug", "arial.slug" })
        {
            // The host's font header, then the name repeated, so every font's bytes differ.
            byte[] font = new byte[16384], seed = Encoding.ASCII.GetBytes(name);
            Encoding.ASCII.GetBytes("guls").CopyTo(font, 0); Encoding.ASCII.GetBytes("fnt\0").CopyTo(font, 8);
            for (int i = 16; i < font.Length; i++) font[i] = seed[i % seed.Length];
            File.WriteAllBytes(Path.Combine(fonts, name), font);
        }
    }

    static byte[] Image(string[] patterns, bool modern)
    {
        // .text starts with the ret that the jz branches, and Modern's two calls, reach.
        List<byte> text = new List<byte> { 0xC3 };
        List<uint> pdata = new List<uint> { Text, Text + 1, 0 };
        uint[] starts = new uint[3];
        for (int i = 0; i < 3; i++)
        {
            while (text.Count % 16 != 0) text.Add(0xCC);
            uint start = starts[i] = Text + (uint)text.Count;
            string[] parts = patterns[i].Split(' ');
            byte[] body = new byte[Math.Max(parts.Length, 125) + 1];
            for (int j = 0; j < parts.Length; j++) body[j] = parts[j] == "??" ? (byte)0 : Convert.ToByte(parts[j], 16);
            if (i < 2) Put(body, 5, Text - (start + 9));
            if (modern && i == 1) Put(body, 40, Text - (start + 44));
            if (modern && i == 2) { body[120] = 0xE8; Put(body, 121, Text - (start + 125)); }
            body[body.Length - 1] = 0xC3;
            text.AddRange(body);
            pdata.AddRange(new[] { start, start + (uint)body.Length, 0u });
        }
        while (text.Count % 16 != 0) text.Add(0xCC);
        uint caller = Text + (uint)text.Count;
        for (int i = 0; i < 3; i++) { byte[] call = new byte[5]; call[0] = 0xE8; Put(call, 1, starts[i] - (caller + 5 * (uint)i + 5)); text.AddRange(call); }
        text.Add(0xC3);
        pdata.AddRange(new[] { caller, Text + (uint)text.Count, 0u });

        // Type descriptor (name 16 bytes in), complete object locator at 0x20, and at 0x40 the
        // locator's address followed by the vtable: a text function and the caller.
        byte[] rdata = new byte[0x60];
        Encoding.ASCII.GetBytes(".?AVText@mset@@\0").CopyTo(rdata, 16);
        Put(rdata, 0x20, 1); Put(rdata, 0x2C, Rdata); Put(rdata, 0x34, Rdata + 0x20);
        Put64(rdata, 0x40, Base + Rdata + 0x20); Put64(rdata, 0x48, Base + starts[0]); Put64(rdata, 0x50, Base + caller);

        byte[] exceptions = new byte[pdata.Count * 4];
        for (int i = 0; i < pdata.Count; i++) Put(exceptions, i * 4, pdata[i]);

        byte[][] sections = { text.ToArray(), rdata, exceptions, Resources() };
        string[] names = { ".text", ".rdata", ".pdata", ".rsrc" };
        uint[] rvas = { Text, Rdata, Pdata, Rsrc };
        uint raw = 0x400;
        List<byte> file = new List<byte>(new byte[raw]);
        byte[] headers = new byte[raw];
        headers[0] = (byte)'M'; headers[1] = (byte)'Z'; Put(headers, 0x3C, 0x40);
        Put(headers, 0x40, 0x4550); Put16(headers, 0x44, 0x8664); Put16(headers, 0x46, (ushort)sections.Length); Put16(headers, 0x54, 240); Put16(headers, 0x56, 0x22);
        const int optional = 0x58;
        Put16(headers, optional, 0x20B); Put(headers, optional + 16, caller); Put(headers, optional + 20, Text); Put64(headers, optional + 24, Base);
        Put(headers, optional + 32, 0x1000); Put(headers, optional + 36, Alignment); Put16(headers, optional + 40, 6); Put16(headers, optional + 48, 6);
        Put(headers, optional + 56, Rsrc + 0x1000); Put(headers, optional + 60, raw); Put16(headers, optional + 68, 2);
        Put64(headers, optional + 72, 0x100000); Put64(headers, optional + 80, 0x1000); Put64(headers, optional + 88, 0x100000); Put64(headers, optional + 96, 0x1000);
        Put(headers, optional + 108, 16);
        Put(headers, optional + 128, Rsrc); Put(headers, optional + 132, (uint)sections[3].Length);
        Put(headers, optional + 136, Pdata); Put(headers, optional + 140, (uint)exceptions.Length);
        for (int i = 0; i < sections.Length; i++)
        {
            int at = optional + 240 + i * 40;
            uint size = ((uint)sections[i].Length + Alignment - 1) / Alignment * Alignment;
            Encoding.ASCII.GetBytes(names[i]).CopyTo(headers, at);
            Put(headers, at + 8, (uint)sections[i].Length); Put(headers, at + 12, rvas[i]); Put(headers, at + 16, size); Put(headers, at + 20, (uint)file.Count);
            Put(headers, at + 36, i == 0 ? 0x60000020u : 0x40000040u);
            file.AddRange(sections[i]); file.AddRange(new byte[size - sections[i].Length]);
        }
        byte[] image = file.ToArray();
        headers.CopyTo(image, 0);
        return image;
    }

    /// <summary>
    /// The resource tree RT_VERSION / 1 / 0x409 leading to a VS_VERSIONINFO for file version
    /// 5.0.2.0 and product name "Marmoset Toolbag".
    /// </summary>
    static byte[] Resources()
    {
        byte[] fixedInfo = new byte[52];
        uint[] values = { 0xFEEF04BD, 0x10000, 5 << 16, 2 << 16, 5 << 16, 2 << 16, 0x3F, 0, 0x40004, 1 };
        for (int i = 0; i < values.Length; i++) Put(fixedInfo, i * 4, values[i]);
        byte[] version = Block("VS_VERSION_INFO", fixedInfo, false,
            Block("StringFileInfo", new byte[0], true,
                Block("040904b0", new byte[0], true, Entry("CompanyName", "Marmoset"), Entry("FileVersion", "5.0.2.0"), Entry("ProductName", "Marmoset Toolbag"), Entry("ProductVersion", "5.0.2.0"))),
            Block("VarFileInfo", new byte[0], true, Block("Translation", BitConverter.GetBytes(0x04B00409u), false)));
        byte[] tree = new byte[0x58];
        uint[] ids = { 16, 1, 0x409 };
        for (int level = 0; level < 3; level++)
        {
            int at = level * 0x18;
            Put16(tree, at + 14, 1); Put(tree, at + 16, ids[level]);
            Put(tree, at + 20, level < 2 ? 0x80000000u | (uint)(at + 0x18) : 0x48);
        }
        Put(tree, 0x48, Rsrc + 0x58); Put(tree, 0x4C, (uint)version.Length);
        byte[] all = new byte[tree.Length + version.Length];
        tree.CopyTo(all, 0); version.CopyTo(all, tree.Length);
        return all;
    }

    static byte[] Entry(string key, string value)
    {
        return Block(key, Encoding.Unicode.GetBytes(value + "\0"), true);
    }

    /// <summary>
    /// One version-resource node: length, value length (in characters for text), type, the key,
    /// the value and the children, each aligned to 4 bytes.
    /// </summary>
    static byte[] Block(string key, byte[] value, bool text, params byte[][] children)
    {
        List<byte> block = new List<byte>(new byte[6]);
        block.AddRange(Encoding.Unicode.GetBytes(key + "\0"));
        while (block.Count % 4 != 0) block.Add(0);
        block.AddRange(value);
        foreach (byte[] child in children) { while (block.Count % 4 != 0) block.Add(0); block.AddRange(child); }
        byte[] bytes = block.ToArray();
        Put16(bytes, 0, (ushort)bytes.Length); Put16(bytes, 2, (ushort)(text ? value.Length / 2 : value.Length)); Put16(bytes, 4, (ushort)(text ? 1 : 0));
        return bytes;
    }

    static void Put16(byte[] bytes, int at, ushort value) { BitConverter.GetBytes(value).CopyTo(bytes, at); }
    static void Put(byte[] bytes, int at, uint value) { BitConverter.GetBytes(value).CopyTo(bytes, at); }
    static void Put64(byte[] bytes, int at, ulong value) { BitConverter.GetBytes(value).CopyTo(bytes, at); }
}
