/*
 * Decides whether a 64-bit executable matches exactly one of three known layouts of its text
 * functions, and turns the match into a small binary profile. Profile checks the version resource,
 * Image parses the PE headers and exception table, and Find locates three byte patterns; Relation
 * and TextRelation then cross-check calls between the found functions. Every failed check throws
 * through Fail, so callers get a complete profile or an exception.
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
    /// Each set holds three patterns for slots 0, 1 and 2. Bytes are space-separated hex and ??
    /// matches any byte; Find compares the first byte without a wildcard check, so each pattern
    /// must begin with a fixed byte.
    /// </summary>
    static readonly string[] Modern = {
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 8B C4 48 89 58 08 55 56 57 41 56 41 57 48 81 EC 90 04 00 00 0F 29 70 C8 0F 29 78 B8 44 0F 29 40 A8 44 0F 29 48 98 48 8B DA 48 8B E9 80 3A 00 0F 84 ?? ?? ?? ??",
        "48 85 D2 0F 84 ?? ?? ?? ?? 53 56 57 48 83 EC 40 48 8B FA 48 8B F1 80 3A 00 0F 84 ?? ?? ?? ?? 4C 8B C2 48 8D 54 24 78 E8 ?? ?? ?? ?? 48 8B 18 48 8B 44 24 78 48 85 C0",
        "48 89 5C 24 18 55 57 41 54 41 56 41 57 48 8D AC 24 10 DF FF FF B8 F0 21 00 00 E8 ?? ?? ?? ?? 48 2B E0 4D 8B F9 4D 8B E0 48 8B FA 4C 8B F1 4D 85 C9 0F 84 ?? ?? ?? ?? 41 80 39 00 0F 84 ?? ?? ?? ??" };
    static readonly string[] LegacyA = {
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 8B C4 48 89 58 08 55 56 57 41 56 41 57 48 8D A8 68 FB FF FF 48 81 EC 70 05 00 00 0F 29 70 C8 0F 29 78 B8 44 0F 29 40 A8 44 0F 29 48 98 48 8B DA 4C 8B F1 80 3A 00 0F 84 ?? ?? ?? ??",
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 89 5C 24 08 48 89 6C 24 18 56 57 41 56 48 83 EC 30 48 8B F2 48 8B E9 80 3A 00 0F 84 ?? ?? ?? ?? 48 8B 41 20 4C 8B 70 10 49 8B 5E 08 49 8B FE 80 7B 19 00",
        "48 89 5C 24 08 48 89 74 24 10 48 89 7C 24 18 4C 89 64 24 20 55 41 56 41 57 48 8D AC 24 A0 DE FF FF B8 60 22 00 00 E8 ?? ?? ?? ?? 48 2B E0 0F 29 B4 24 50 22 00 00 4C 8B F1 F3 0F 10 31 49 8B D9 48 8D 4D 90 49 8B F8 48 8B F2" };
    static readonly string[] LegacyB = {
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 8B C4 48 89 58 08 48 89 70 20 55 57 41 54 41 56 41 57 48 8D A8 68 FB FF FF 48 81 EC 70 05 00 00 0F 29 70 C8 0F 29 78 B8 44 0F 29 40 A8 44 0F 29 48 98 48 8B DA 4C 8B F1 80 3A 00 0F 84 ?? ?? ?? ??",
        "48 85 D2 0F 84 ?? ?? ?? ?? 48 89 5C 24 08 48 89 6C 24 18 56 57 41 56 48 83 EC 30 48 8B F2 4C 8B F1 80 3A 00 0F 84 ?? ?? ?? ?? 48 8B 41 20 48 8B 68 10 48 8B 5D 08 48 8B FD 80 7B 19 00",
        LegacyA[2] };
    sealed class Section { public uint Rva,VirtualSize,Raw,Size,Flags; }
    sealed class Image
    {
        public byte[] Bytes; public uint Size; public ulong Base;
        public readonly List<Section> Sections = new List<Section>();
        /// <summary>
        /// Functions holds every start RVA from the exception table and Ends maps each start to its
        /// exclusive end RVA.
        /// </summary>
        public readonly HashSet<uint> Functions = new HashSet<uint>();
        public readonly Dictionary<uint, uint> Ends = new Dictionary<uint, uint>();
        public Image(string path)
        {
            Bytes = File.ReadAllBytes(path);
            Need(0, 64); if (U16(0) != 0x5A4D) Fail("缺少有效的程序文件头");
            uint pe = U32(60); Need(pe, 24); if (U32(pe) != 0x4550 || U16(pe+4) != 0x8664) Fail("需要 Windows 64 位程序");
            uint count = U16(pe+6), optional = pe + 24, optionalSize = U16(pe + 20); Need(optional, optionalSize);
            // An optional header of at least 144 bytes guarantees the exception directory entry
            // read at offset 136 lies inside it; 0x20B is the PE32+ magic.
            if (count == 0 || count > 96 || optionalSize < 144 || U16(optional) != 0x20B) Fail("程序结构不完整");
            Base = BitConverter.ToUInt64(Bytes, (int)optional + 24); Size = U32(optional + 56);
            if (Size < 0x1000 || Size > 0x7fffffff) Fail("无效的程序映像大小");
            uint table = optional + optionalSize; Need(table, count * 40);
            for (uint i = 0; i < count; i++) {
                uint s = table + i * 40; var section = new Section{VirtualSize=U32(s+8), Rva=U32(s+12), Size=U32(s+16), Raw=U32(s+20), Flags=U32(s+36)};
                Need(section.Raw, section.Size);
                // Sections must fit in SizeOfImage by the larger of raw and virtual size and may
                // not overlap on disk or in memory, keeping Offset's first-match lookup
                // unambiguous.
                if (section.Rva >= Size || (ulong)section.Rva + Math.Max(section.Size, section.VirtualSize) > Size) Fail("程序节范围无效");
                foreach (var old in Sections) {
                    if (section.Size > 0 && old.Size > 0 && section.Raw < (ulong)old.Raw + old.Size && old.Raw < (ulong)section.Raw + section.Size) Fail("程序文件节相互重叠");
                    if (section.Rva < (ulong)old.Rva + Math.Max(old.Size, old.VirtualSize) && old.Rva < (ulong)section.Rva + Math.Max(section.Size, section.VirtualSize)) Fail("程序映像节相互重叠");
                }
                Sections.Add(section);
            }
            if (U32(optional+108) < 4) Fail("缺少函数边界记录");
            uint exceptionRva=U32(optional+136), exceptionSize=U32(optional+140);
            if (exceptionSize == 0 || exceptionSize % 12 != 0 || exceptionSize > 16 * 1024 * 1024) Fail("函数边界记录无效");
            uint exception=Offset(exceptionRva, exceptionSize);
            // Entries are 12 bytes: start, end and an unread unwind field. All-zero entries are
            // skipped; otherwise start and last byte must be executable, and a repeated start
            // fails through Functions.Add.
            for (uint i=0;i<exceptionSize;i+=12) {
                uint rva=U32(exception+i), end=U32(exception+i+4); if (rva==0 && end==0) continue;
                if (rva>=end || end>Size || !Executable(rva,1) || !Executable(end-1,1) || !Functions.Add(rva)) Fail("函数边界记录损坏");
                Ends.Add(rva,end);
            }
            if (Functions.Count==0) Fail("没有可验证的函数边界");
        }
        public void Need(uint at, uint count) { if ((ulong)at + count > (ulong)Bytes.Length) Fail("程序文件被截断"); }
        public ushort U16(uint at) { Need(at,2); return BitConverter.ToUInt16(Bytes,(int)at); }
        public uint U32(uint at) { Need(at,4); return BitConverter.ToUInt32(Bytes,(int)at); }
        /// <summary>
        /// Translation uses raw size, not virtual size, so a range in a section's zero-filled tail
        /// fails instead of mapping past its file data.
        /// </summary>
        public uint Offset(uint rva, uint count) { foreach(var s in Sections) if(rva>=s.Rva && (ulong)rva+count<=(ulong)s.Rva+s.Size) return s.Raw+rva-s.Rva; Fail("程序地址超出文件范围"); return 0; }
        public bool Executable(uint rva,uint count) { foreach(var s in Sections) if((s.Flags & 0x20000000)!=0 && rva>=s.Rva && (ulong)rva+count<=(ulong)s.Rva+s.Size) return true; return false; }
        /// <summary>
        /// Resolves a signed 32-bit displacement stored at rva+displacement relative to rva+end;
        /// for example rva 0x1000, end 9 and a stored 0x20 give 0x1029, which must lie in an
        /// executable section.
        /// </summary>
        public uint Target(uint rva,uint displacement,uint end) { uint at=Offset(rva+displacement,4); long target=(long)rva+end+BitConverter.ToInt32(Bytes,(int)at); if(target<0 || target>=Size || !Executable((uint)target,1)) Fail("文字函数的跳转地址无效"); return (uint)target; }
    }
    static void Fail(string reason) { throw new IOException("此 Toolbag 的文字模块尚未通过兼容检查：" + reason + "。未修改软件，请使用适配此版本的星译汉化。"); }
    static FileVersionInfo Info(string exe) {
        if (!File.Exists(exe)) throw new IOException("没有找到 toolbag.exe，请选择 Toolbag 的安装目录。");
        var info=FileVersionInfo.GetVersionInfo(exe);
        if (info.FileMajorPart!=5 || info.FileMinorPart!=0 || !string.Equals(info.ProductName,"Marmoset Toolbag",StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择 Marmoset Toolbag 5.0 系列的 Windows 64 位版本。");
        return info;
    }
    public static string Version(string exe) { var info=Info(exe); return info.FileMajorPart+"."+info.FileMinorPart+"."+info.FileBuildPart+"."+info.FilePrivatePart; }
    /// <summary>
    /// Returns the RVA of the one match in executable sections' raw data, or 0 if none; a second
    /// match, or a match that is no recorded function start, fails. index only numbers messages.
    /// </summary>
    static uint Find(Image image, string pattern, int index)
    {
        string[] parts=pattern.Split(' '); byte[] expected=new byte[parts.Length]; bool[] fixedByte=new bool[parts.Length];
        for(int i=0;i<parts.Length;i++) if(parts[i]!="??") { fixedByte[i]=true; expected[i]=byte.Parse(parts[i],NumberStyles.HexNumber,CultureInfo.InvariantCulture); }
        uint result=0; int count=0;
        foreach(var section in image.Sections) {
            if((section.Flags&0x20000000)==0 || section.Size<parts.Length) continue;
            uint last=section.Raw+section.Size-(uint)parts.Length;
            for(uint at=section.Raw; at<=last; at++) {
                if(image.Bytes[at]!=expected[0]) continue;
                int j=1; for(;j<expected.Length;j++) if(fixedByte[j] && image.Bytes[at+j]!=expected[j]) break;
                if(j!=expected.Length) continue; result=section.Rva+at-section.Raw; if(++count>1) Fail("文字函数 "+(index+1)+" 出现多个候选位置");
            }
        }
        if(count==0) return 0; if(!image.Functions.Contains(result)) Fail("文字函数 "+(index+1)+" 不在有效函数起点"); return result;
    }
    static void Relation(Image image, uint draw, uint measure) {
        // The 0xE8 relative calls at offset 39 of function 1 and offset 120 of function 2 must
        // resolve to the same target; Profile runs this for the first set only.
        uint drawCall=draw+39, measureCall=measure+120; if(!image.Executable(drawCall,5) || !image.Executable(measureCall,5) || image.Bytes[image.Offset(drawCall,5)]!=0xE8 || image.Bytes[image.Offset(measureCall,5)]!=0xE8 || image.Target(drawCall,1,5)!=image.Target(measureCall,1,5)) Fail("文字绘制与测量函数的调用关系不匹配");
    }
    static void TextRelation(Image image,uint[] targets) {
        // Searches non-executable sections for the type name, starting 16 bytes in so the record
        // holding it lies fully inside the section; typeRva is the name position minus 16, and
        // exactly one hit is required.
        byte[] name=Encoding.ASCII.GetBytes(".?AVText@mset@@\0"); uint typeRva=0; int found=0;
        foreach(var s in image.Sections){ if((s.Flags&0x20000000)!=0 || s.Size<name.Length+16) continue; for(uint at=s.Raw+16; at<=s.Raw+s.Size-name.Length; at++) { if(image.Bytes[at]!=name[0]) continue; int j=1; for(;j<name.Length;j++) if(image.Bytes[at+j]!=name[j]) break; if(j==name.Length){typeRva=s.Rva+at-s.Raw-16; found++;}}}
        if(found!=1) Fail("无法唯一识别原版文字类型");
        var complete=new HashSet<ulong>();
        // A 4-byte-stepped 24-byte record qualifies when its words read 1 and 0, typeRva at +12
        // and its own RVA at +20; its absolute address, Base plus RVA, is kept.
        foreach(var s in image.Sections){ if((s.Flags&0x20000000)!=0 || s.Size<24) continue; for(uint at=s.Raw; at<=s.Raw+s.Size-24; at+=4) if(image.U32(at)==1 && image.U32(at+4)==0 && image.U32(at+12)==typeRva && image.U32(at+20)==s.Rva+at-s.Raw) complete.Add(image.Base+s.Rva+at-s.Raw); }
        var owners=new HashSet<uint>();
        foreach(var s in image.Sections){
            if((s.Flags&0x20000000)!=0 || s.Size<16) continue;
            for(uint at=s.Raw; at<=s.Raw+s.Size-16; at+=8) {
                // An 8-byte-stepped slot holding one of those addresses heads up to 64 pointers,
                // read until one leaves the image or hits non-executable code; entries lacking an
                // exception-table end or longer than 0x4000 bytes are skipped, not ended on.
                if(!complete.Contains(BitConverter.ToUInt64(image.Bytes,(int)at))) continue;
                for(uint i=0;i<64 && at+16+i*8<=s.Raw+s.Size;i++) {
                    ulong target=BitConverter.ToUInt64(image.Bytes,(int)at+8+(int)i*8);
                    if(target<image.Base || target-image.Base>=image.Size) break; uint rva=(uint)(target-image.Base);
                    if(!image.Executable(rva,1)) break; if(!image.Ends.TryGetValue(rva,out uint end) || end-rva>0x4000) continue;
                    uint oat=image.Offset(rva,end-rva); int matched=0;
                    // Every byte offset holding 0xE8, not only decoded instruction starts, is read
                    // as a call; bit j is set when its destination equals targets[j], so 7 means
                    // the body reaches all three.
                    for(uint off=0; off+5<=end-rva; off++) if(image.Bytes[oat+off]==0xE8) { long destination=rva+off+5L+BitConverter.ToInt32(image.Bytes,(int)(oat+off)+1); for(int j=0;j<3;j++) if(destination==targets[j]) matched|=1<<j; }
                    if(matched==7) owners.Add(rva);
                }
            }
        }
        if(owners.Count!=1) Fail("文字类型的绘制与测量调用关系不匹配");
    }
    public static byte[] Profile(string exe) {
        Info(exe); Image image=new Image(exe);
        uint[] found=null; int pattern=-1;
        string[][] sets={Modern,LegacyA,LegacyB};
        // All three sets are tried even after one matches, so a binary fully matching two sets
        // fails instead of taking the first.
        for(int p=0;p<3;p++) {
            var candidate=new uint[3]; bool complete=true;
            for(int i=0;i<3;i++){ candidate[i]=Find(image,sets[p][i],i); if(candidate[i]==0) complete=false; }
            if(complete) { if(found!=null) Fail("存在多套文字函数候选"); found=candidate; pattern=p; }
        }
        if(found==null) Fail("无法识别此版本的文字函数布局");
        if(found[0]==found[1] || found[0]==found[2] || found[1]==found[2]) Fail("文字函数地址重复");
        if(pattern==0) Relation(image,found[1],found[2]);
        TextRelation(image,found);
        using(var stream=new MemoryStream()) using(var writer=new BinaryWriter(stream,Encoding.ASCII))
        {
            // Layout: ASCII tag YSP1, image size and count 3, then per function its RVA, copied
            // length, a 32-byte zero-padded buffer, displacement offset, instruction end and
            // followed target.
            writer.Write(Encoding.ASCII.GetBytes("YSP1")); writer.Write(image.Size); writer.Write(3U);
            for(int i=0;i<3;i++) {
                // Bytes copied from each function start: 16, 16 and 21 for the first set, 16, 14
                // and 15 for the others.
                int size=pattern==0?(i==2?21:16):(i==0?16:(i==1?14:15)); uint rva=found[i];
                // Functions 0 and 1 follow the displacement at offset 5, ending at 9, to a target
                // whose first byte must be 0xC3; function 2 writes 0 for offset, end and target.
                uint branch=0; if(i<2) { branch=image.Target(rva,5,9); if(image.Bytes[image.Offset(branch,1)]!=0xC3) Fail("文字函数的空值分支不正确"); }
                byte[] opening=new byte[32]; Buffer.BlockCopy(image.Bytes,(int)image.Offset(rva,(uint)size),opening,0,size);
                writer.Write(rva); writer.Write((uint)size); writer.Write(opening); writer.Write(i==2?0U:5U); writer.Write(i==2?0U:9U); writer.Write(branch);
            }
            writer.Flush(); return stream.ToArray();
        }
    }
}
