/*
 * Confirms that a 64-bit Windows executable matches one of three known layouts of its three text
 * functions, then returns a compact binary profile of them. Image parses the PE headers, the
 * section table and the exception directory, and every later check reads bytes through its
 * bounds-checked helpers. Profile drives the work in order: a version check, parsing, a signature
 * search per layout through Find, call checks through Relation and TextRelation, and then output.
 * Every mismatch goes through Fail, so a caller gets either a whole profile or an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

public static class Compatibility
{
    /// <summary>
    /// One 40-byte section header, read from offsets 12 (Rva), 8 (VirtualSize), 16 (Size, the raw
    /// length), 20 (Raw, the file offset) and 36 (Flags).
    /// </summary>
    sealed class Section
    {
        public uint Rva, VirtualSize, Raw, Size, Flags;
    }

    sealed class Image
    {
        public byte[] Bytes;
        public uint Size;
        public ulong Base;
        public readonly List<Section> Sections = new List<Section>();
        /// <summary>
        /// Begin RVAs from the exception directory; Find accepts a match only at one of these, and
        /// Ends maps each begin to its end for TextRelation's call scan.
        /// </summary>
        public readonly HashSet<uint> Functions = new HashSet<uint>();
        public readonly Dictionary<uint, uint> Ends = new Dictionary<uint, uint>();

        public Image(string path)
        {
            Bytes = File.ReadAllBytes(path);
            // 64 bytes covers the DOS header, which holds the PE header offset at 0x3C.
            Need(0, 64);
            if (U16(0) != 0x5A4D) Fail("缺少有效的程序文件头");
            uint pe = U32(0x3C);
            Need(pe, 24);
            // Requires the PE signature and machine type 0x8664 (AMD64).
            if (U32(pe) != 0x00004550 || U16(pe + 4) != 0x8664) Fail("需要 Windows 64 位程序");
            uint count = U16(pe + 6);
            uint optional = pe + 24;
            uint optionalSize = U16(pe + 20);
            Need(optional, optionalSize);
            // 0x20B is the PE32+ magic, and 0x90 bytes is the shortest optional header that still
            // holds data directory 3 (112 + 4 × 8).
            if (count == 0 || count > 96 || optionalSize < 0x90 || U16(optional) != 0x20B) Fail("程序结构不完整");
            // In PE32+, ImageBase is at offset 24 and SizeOfImage is at offset 56; later RVA
            // checks are made against Size.
            Base = BitConverter.ToUInt64(Bytes, (int)optional + 24);
            Size = U32(optional + 56);
            if (Size < 0x1000 || Size > int.MaxValue) Fail("无效的程序映像大小");
            uint table = optional + optionalSize;
            Need(table, count * 40);
            for (uint i = 0; i < count; i++)
            {
                uint header = table + i * 40;
                Section section = new Section()
                {
                    VirtualSize = U32(header + 8),
                    Rva = U32(header + 12),
                    Size = U32(header + 16),
                    Raw = U32(header + 20),
                    Flags = U32(header + 36)
                };
                Need(section.Raw, section.Size);
                // The virtual extent uses the larger of the raw and virtual sizes, and the sum is
                // taken in ulong so it cannot wrap.
                if (section.Rva >= Size || (ulong)section.Rva + Math.Max(section.Size, section.VirtualSize) > Size) Fail("程序节范围无效");
                foreach (Section old in Sections)
                {
                    // Ranges [a, a+n) and [b, b+m) overlap when each starts before the other ends;
                    // empty raw ranges are skipped on the file side only.
                    if (section.Size > 0 && old.Size > 0 && section.Raw < (ulong)old.Raw + old.Size && old.Raw < (ulong)section.Raw + section.Size) Fail("程序文件节相互重叠");
                    if (section.Rva < (ulong)old.Rva + Math.Max(old.Size, old.VirtualSize) && old.Rva < (ulong)section.Rva + Math.Max(section.Size, section.VirtualSize)) Fail("程序映像节相互重叠");
                }
                Sections.Add(section);
            }
            // NumberOfRvaAndSizes must reach directory 3, the exception table, whose RVA and size
            // are at offsets 136 and 140.
            if (U32(optional + 108) < 4) Fail("缺少函数边界记录");
            uint dir = U32(optional + 136), dirSize = U32(optional + 140);
            // Each entry is 12 bytes: begin RVA, end RVA and unwind data.
            if (dirSize == 0 || dirSize % 12 != 0 || dirSize > 0x1000000) Fail("函数边界记录无效");
            uint dirRaw = Offset(dir, dirSize);
            for (uint i = 0; i < dirSize; i += 12)
            {
                uint begin = U32(dirRaw + i), end = U32(dirRaw + i + 4);
                // All-zero entries count as padding.
                if (begin == 0 && end == 0) continue;
                // Both the first and the last byte must be executable raw data, and a repeated
                // begin fails because HashSet.Add returns false.
                if (begin >= end || end > Size || !Executable(begin, 1) || !Executable(end - 1, 1) || !Functions.Add(begin)) Fail("函数边界记录损坏");
                Ends.Add(begin, end);
            }
            if (Functions.Count == 0) Fail("没有可验证的函数边界");
        }
        /// <summary>
        /// Adds in ulong so that at + count cannot wrap past the array length.
        /// </summary>
        public void Need(uint at, uint count) { if ((ulong)at + count > (ulong)Bytes.Length) Fail("程序文件被截断"); }
        public ushort U16(uint at) { Need(at, 2); return BitConverter.ToUInt16(Bytes, (int)at); }
        public uint U32(uint at) { Need(at, 4); return BitConverter.ToUInt32(Bytes, (int)at); }
        /// <summary>
        /// Uses the first section whose raw data holds the whole range, so bytes that exist only
        /// virtually fail. Example: a section with Rva 0x1000 and Raw 0x400 maps rva 0x1234 to
        /// 0x634.
        /// </summary>
        public uint Offset(uint rva, uint count)
        {
            foreach (Section s in Sections) if (rva >= s.Rva && (ulong)rva + count <= (ulong)s.Rva + s.Size) return s.Raw + rva - s.Rva;
            Fail("程序地址超出文件范围");
            return 0;
        }
        /// <summary>
        /// True only when the range lies inside the raw data of a section that has the execute flag
        /// 0x20000000.
        /// </summary>
        public bool Executable(uint rva, uint count)
        {
            foreach (Section s in Sections) if ((s.Flags & 0x20000000) != 0 && rva >= s.Rva && (ulong)rva + count <= (ulong)s.Rva + s.Size) return true;
            return false;
        }
        /// <summary>
        /// Resolves a rel32 operand by adding its signed value to the address just after the
        /// instruction. For a function at 0x1000 with displacement 5 and end 9, a stored value of
        /// 0x20 gives 0x1029, and a negative value points backwards.
        /// </summary>
        public uint Target(uint rva, uint displacement, uint end)
        {
            uint raw = Offset(rva + displacement, 4);
            long target = unchecked((long)rva + end + BitConverter.ToInt32(Bytes, (int)raw));
            if (target < 0 || target >= Size || !Executable((uint)target, 1)) Fail("文字函数的跳转地址无效");
            return (uint)target;
        }
    }

    /// <summary>
    /// Every failed check ends here, so Profile never returns a partial result.
    /// </summary>
    static void Fail(string reason)
    {
        throw new IOException("此 Toolbag 的文字模块尚未通过兼容检查：" + reason + "。未修改软件，请使用适配此版本的游塑汉化。");
    }

    /// <summary>
    /// Rejects a missing file, a file version whose major.minor is not 5.0, or a product name that
    /// differs when case is ignored.
    /// </summary>
    static FileVersionInfo Info(string exe)
    {
        if (!File.Exists(exe)) throw new IOException("没有找到 toolbag.exe，请选择 Toolbag 的安装目录。");
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
        if (info.FileMajorPart != 5 || info.FileMinorPart != 0 || !StringComparer.OrdinalIgnoreCase.Equals(info.ProductName, "Marmoset Toolbag"))
            throw new IOException("请选择 Marmoset Toolbag 5.0 系列的 Windows 64 位版本。");
        return info;
    }

    /// <summary>
    /// Joins the four file-version parts with dots; Info's checks still apply, so an unsupported
    /// file throws.
    /// </summary>
    public static string Version(string exe)
    {
        FileVersionInfo info = Info(exe);
        return info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart + "." + info.FilePrivatePart;
    }

    /// <summary>
    /// Each layout lists its three functions in one fixed order that Profile and Relation depend
    /// on, and ?? matches any byte, covering rel32 operands. Entries 0 and 1 open with test rdx,rdx
    /// followed by jz rel32, whose operand sits at offset 5 and ends at offset 9.
    /// </summary>
    static readonly string[] Modern = {
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 8B C4 48 89 58 08 55 56 57 41 56 41 57 48 81 EC 90 04 00 00 0F 29 70 C8 0F 29 78 B8 44 0F 29 40 A8 44 0F 29 48 98 48 8B DA 48 8B E9 80 3A 00 0F 84 ?? ?? ?? ??",
        "48 85 D2 0F 84 ?? ?? ?? ?? 53 56 57 48 83 EC 40 48 8B FA 48 8B F1 80 3A 00 0F 84 ?? ?? ?? ?? 4C 8B C2 48 8D 54 24 78 E8 ?? ?? ?? ?? 48 8B 18 48 8B 44 24 78 48 85 C0",
        "48 89 5C 24 18 55 57 41 54 41 56 41 57 48 8D AC 24 10 DF FF FF B8 F0 21 00 00 E8 ?? ?? ?? ?? 48 2B E0 4D 8B F9 4D 8B E0 48 8B FA 4C 8B F1 4D 85 C9 0F 84 ?? ?? ?? ?? 41 80 39 00 0F 84 ?? ?? ?? ??"
    };
    static readonly string[] LegacyA = {
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 8B C4 48 89 58 08 55 56 57 41 56 41 57 48 8D A8 68 FB FF FF 48 81 EC 70 05 00 00 0F 29 70 C8 0F 29 78 B8 44 0F 29 40 A8 44 0F 29 48 98 48 8B DA 4C 8B F1 80 3A 00 0F 84 ?? ?? ?? ??",
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 89 5C 24 08 48 89 6C 24 18 56 57 41 56 48 83 EC 30 48 8B F2 48 8B E9 80 3A 00 0F 84 ?? ?? ?? ?? 48 8B 41 20 4C 8B 70 10 49 8B 5E 08 49 8B FE 80 7B 19 00",
        "48 89 5C 24 08 48 89 74 24 10 48 89 7C 24 18 4C 89 64 24 20 55 41 56 41 57 48 8D AC 24 A0 DE FF FF B8 60 22 00 00 E8 ?? ?? ?? ?? 48 2B E0 0F 29 B4 24 50 22 00 00 4C 8B F1 F3 0F 10 31 49 8B D9 48 8D 4D 90 49 8B F8 48 8B F2"
    };
    /// <summary>
    /// Its third signature is the same as LegacyA's.
    /// </summary>
    static readonly string[] LegacyB = {
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 8B C4 48 89 58 08 48 89 70 20 55 57 41 54 41 56 41 57 48 8D A8 68 FB FF FF 48 81 EC 70 05 00 00 0F 29 70 C8 0F 29 78 B8 44 0F 29 40 A8 44 0F 29 48 98 48 8B DA 4C 8B F1 80 3A 00 0F 84 ?? ?? ?? ??",
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 89 5C 24 08 48 89 6C 24 18 56 57 41 56 48 83 EC 30 48 8B F2 4C 8B F1 80 3A 00 0F 84 ?? ?? ?? ?? 48 8B 41 20 48 8B 68 10 48 8B 5D 08 48 8B FD 80 7B 19 00",
        LegacyA[2]
    };
    /// <summary>
    /// Parses the pattern into bytes and an exact-match mask, and scans only executable raw data.
    /// It returns the match as an RVA, or 0 when there is none.
    /// </summary>
    static uint Find(Image image, string pattern, int index)
    {
        string[] parts = pattern.Split(' ');
        byte[] bytes = new byte[parts.Length];
        bool[] exact = new bool[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] != "??") { exact[i] = true; bytes[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
        }
        uint result = 0;
        int count = 0;
        foreach (Section s in image.Sections)
        {
            if ((s.Flags & 0x20000000) == 0 || s.Size < parts.Length) continue;
            // The last start position at which the whole pattern still fits inside the section.
            uint end = s.Raw + s.Size - (uint)parts.Length;
            for (uint at = s.Raw; at <= end; at++)
            {
                // Quick rejection on the first byte; every pattern starts with an exact byte.
                if (image.Bytes[at] != bytes[0]) continue;
                int j = 1;
                for (; j < bytes.Length; j++) if (exact[j] && image.Bytes[at + j] != bytes[j]) break;
                if (j != bytes.Length) continue;
                result = s.Rva + at - s.Raw;
                // A second match anywhere fails, and the message numbers functions from 1.
                if (++count > 1) Fail("文字函数 " + (index + 1) + " 出现多个候选位置");
            }
        }
        // Profile reads 0 as "not found" and moves on to the next layout.
        if (count == 0) return 0;
        // A match must also be a recorded function begin.
        if (!image.Functions.Contains(result)) Fail("文字函数 " + (index + 1) + " 不在有效函数起点");
        return result;
    }

    /// <summary>
    /// Runs for the Modern layout only. The E8 at offset 39 of function 1's signature and a call at
    /// offset 120 of function 2 must both be 5-byte rel32 calls that reach the same callee.
    /// </summary>
    static void Relation(Image image, uint draw, uint measure)
    {
        uint drawCall = draw + 39, measureCall = measure + 120;
        if (!(image.Executable(drawCall, 5) && image.Executable(measureCall, 5) && image.Bytes[image.Offset(drawCall, 5)] == 0xE8 && image.Bytes[image.Offset(measureCall, 5)] == 0xE8 && image.Target(drawCall, 1, 5) == image.Target(measureCall, 1, 5)))
            Fail("文字绘制与测量函数的调用关系不匹配");
    }

    /// <summary>
    /// Finds the class's run-time type descriptor, its complete object locators and the vtables
    /// that point to them. Exactly one virtual function may call all three text functions.
    /// </summary>
    static void TextRelation(Image image, uint[] targets)
    {
        // The mangled name with its NUL; in a 64-bit type descriptor the name follows two 8-byte
        // fields, so the descriptor starts 16 bytes earlier.
        byte[] type = Encoding.ASCII.GetBytes(".?AVText@mset@@\0");
        uint rtti = 0;
        int count = 0;
        foreach (Section s in image.Sections)
        {
            // Only non-executable sections are searched, and scanning begins at Raw + 16 so that
            // the descriptor start stays inside the section.
            if ((s.Flags & 0x20000000) != 0 || s.Size < type.Length + 16) continue;
            for (uint a = s.Raw + 16; a <= s.Raw + s.Size - type.Length; a++)
            {
                int i = 0;
                for (; i < type.Length; i++) if (image.Bytes[a + i] != type[i]) break;
                if (i == type.Length) { rtti = s.Rva + a - s.Raw - 16; count++; }
            }
        }
        if (count != 1) Fail("无法唯一识别原版文字类型");
        HashSet<ulong> locators = new HashSet<ulong>();
        foreach (Section s in image.Sections)
        {
            if ((s.Flags & 0x20000000) != 0 || s.Size < 24) continue;
            // Complete object locator: signature 1, offset 0, type descriptor RVA at +12 and its
            // own RVA at +20. Matches are stored as Base + RVA because vtables hold full pointers.
            for (uint a = s.Raw; a <= s.Raw + s.Size - 24; a += 4)
                if (image.U32(a) == 1 && image.U32(a + 4) == 0 && image.U32(a + 12) == rtti && image.U32(a + 20) == s.Rva + a - s.Raw) locators.Add(image.Base + s.Rva + a - s.Raw);
        }
        HashSet<uint> owners = new HashSet<uint>();
        foreach (Section s in image.Sections)
        {
            if ((s.Flags & 0x20000000) != 0 || s.Size < 16) continue;
            for (uint a = s.Raw; a <= s.Raw + s.Size - 16; a += 8)
            {
                // A locator pointer sits just before a vtable, so the slots start at a + 8, and at
                // most 64 are read.
                if (!locators.Contains(BitConverter.ToUInt64(image.Bytes, (int)a))) continue;
                for (uint slot = 0; slot < 64 && a + 16 + slot * 8 <= s.Raw + s.Size; slot++)
                {
                    ulong address = BitConverter.ToUInt64(image.Bytes, (int)a + 8 + (int)slot * 8);
                    // The first slot that points outside the image or at non-executable bytes ends
                    // the table.
                    if (address < image.Base || address - image.Base >= image.Size) break;
                    uint target = (uint)(address - image.Base);
                    if (!image.Executable(target, 1)) break;
                    uint end;
                    // A slot with no exception entry, or whose function is longer than 0x4000
                    // bytes, is skipped without ending the table.
                    if (!image.Ends.TryGetValue(target, out end) || end - target > 0x4000)
                        continue;
                    uint p = image.Offset(target, end - target);
                    int found = 0;
                    // Every E8 byte is treated as a call. Bit j is set when it reaches function j,
                    // so 7 means all three are called.
                    for (uint i = 0; i + 5 <= end - target; i++)
                    {
                        if (image.Bytes[p + i] != 0xE8) continue;
                        long call = (long)target + i + 5 + BitConverter.ToInt32(image.Bytes, (int)(p + i) + 1);
                        for (int j = 0; j < 3; j++) if (call == targets[j]) found |= 1 << j;
                    }
                    if (found == 7) owners.Add(target);
                }
            }
        }
        if (owners.Count != 1) Fail("文字类型的绘制与测量调用关系不匹配");
    }

    /// <summary>
    /// Returns the profile bytes, or throws through Fail.
    /// </summary>
    public static byte[] Profile(string exe)
    {
        Info(exe);
        Image image = new Image(exe);
        uint[] picked = null;
        int pickedProfile = -1;
        // Every layout is tried, so two complete matches fail instead of the first one winning.
        string[][] profiles = { Modern, LegacyA, LegacyB };
        for (int p = 0; p < profiles.Length; p++)
        {
            uint[] found = new uint[3];
            bool complete = true;
            for (int i = 0; i < 3; i++)
            {
                found[i] = Find(image, profiles[p][i], i);
                if (found[i] == 0) complete = false;
            }
            if (complete)
            {
                if (picked != null) Fail("存在多套文字函数候选");
                picked = found;
                pickedProfile = p;
            }
        }
        if (picked == null) Fail("无法识别此版本的文字函数布局");
        if (picked[0] == picked[1] || picked[0] == picked[2] || picked[1] == picked[2]) Fail("文字函数地址重复");
        if (pickedProfile == 0) Relation(image, picked[1], picked[2]);
        TextRelation(image, picked);
        using (MemoryStream capture = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(capture, Encoding.ASCII))
        {
            // Layout: the ASCII tag, the image size and a count of 3, then 52 bytes per function.
            // Each record holds the RVA, the copied length, a 32-byte zero-padded copy, the branch
            // displacement and end (0 for function 2) and the resolved target. Total length: 12 +
            // 3 × 52 = 168 bytes, little-endian.
            writer.Write(Encoding.ASCII.GetBytes("YSP1"));
            writer.Write(image.Size);
            writer.Write(3u);
            for (int i = 0; i < 3; i++)
            {
                // Copy lengths: 16, 16 and 21 for Modern; 16, 14 and 15 for the legacy layouts.
                // All of them fit the 32-byte buffer.
                uint size = pickedProfile == 0 ? (i == 2 ? 21u : 16u) : (i == 0 ? 16u : (i == 1 ? 14u : 15u));
                uint at = picked[i];
                uint branch = 0;
                if (i < 2)
                {
                    branch = image.Target(at, 5, 9);
                    // The jz taken when the second argument is zero must land on a ret (0xC3).
                    if (image.Bytes[image.Offset(branch, 1)] != 0xC3) Fail("文字函数的空值分支不正确");
                }
                byte[] bytes = new byte[32];
                Buffer.BlockCopy(image.Bytes, (int)image.Offset(at, size), bytes, 0, (int)size);
                writer.Write(at);
                writer.Write(size);
                writer.Write(bytes);
                // Constant 0 converts to uint here, so every field is written as 4 bytes.
                writer.Write(i == 2 ? 0 : 5u);
                writer.Write(i == 2 ? 0 : 9u);
                writer.Write(branch);
            }
            writer.Flush();
            return capture.ToArray();
        }
    }
}
