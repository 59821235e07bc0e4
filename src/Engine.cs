/*
 * Installs a translation into a host application folder and removes it again, keeping every
 * touched file recoverable. Install and Restore are the public entry points. Both normalise the
 * root, refuse reparse points on each path and refuse to run while the host executable from that
 * root is running. Both then read and hash every file they will touch before writing anything.
 * Writes go through Atomic, and each entry point keeps a list of changed paths so that a failure
 * can write back the captured bytes, newest first. installation.xml in the translation folder
 * records the hashes of fonts, payloads and the manager executable, and later runs refuse to
 * overwrite any file whose hash no longer matches.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Xml.Linq;
public static class Engine
{
    /// <summary>
    /// Each name is both an embedded resource name and a file name in the translation folder. The
    /// exception is hook-profile.bin, whose bytes come from Compatibility.Profile. The name with
    /// dots turned into underscores is also the element that holds its hash under Files in
    /// installation.xml.
    /// </summary>
    public static readonly string[] Payloads = new[]{"BradeRioDisplay.dll","BradeRioStart.exe","translations.ysd","使用说明.txt","hook-profile.bin","OFL-BradeRio-NotoSC.txt"};
    public const string HostHash = "beb32e5d4799cbb906235e51ae229a14f638a6b658980394aa207ed05f80e158";
    public const string ChineseHash = "399f5bc19371b85fe5a99ccb911f5031f5f70581a33deb9adfb2563654e0ce85";
    public const string EnglishFontHash = "601e15f792e50cb9843a15d5286c3abfc8f04c6669d2880b41ecdb90a389e770";
    /// <summary>
    /// Integration writes this uninstall key under HKEY_CURRENT_USER. Restore deletes it only when
    /// its InstallLocation still equals this root's translation folder.
    /// </summary>
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BradeRioChinese.Toolbag5";
    /// <summary>
    /// Returns the SHA-256 digest as 64 lower-case hex characters with no separators. HashBytes
    /// produces the same form for in-memory bytes, so file and buffer hashes compare directly with
    /// each other and with the values stored in the records.
    /// </summary>
    public static string Hash(string path){using(SHA256 s=SHA256.Create())using(FileStream f=File.OpenRead(path))return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
    public static string Folder(string root){return Path.Combine(Path.GetFullPath(root),"BradeRioChinese");}
    static string Font(string root,string name){return Path.Combine(Path.GetFullPath(root),"data","gui","font",name);}
    /// <summary>
    /// A missing path passes, so callers can check a target before it is created. Only the path
    /// itself is examined and not its parents, which is why ValidatePaths checks every directory
    /// level separately.
    /// </summary>
    static void NoLink(string path){if((File.Exists(path)||Directory.Exists(path))&&((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0))throw new IOException("目标路径含有链接，请选择实际安装目录："+path);}
    /// <summary>
    /// Any process with this name whose main module is the executable under this root blocks the
    /// operation. Same-named processes from other folders pass.
    /// </summary>
    static void Closed(string root)
    {
        foreach(Process process in Process.GetProcessesByName("toolbag"))using(process)try
        {
            if(string.Equals(process.MainModule.FileName,Path.Combine(root,"toolbag.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("请保存工程并关闭 Toolbag，再安装或恢复汉化。");
        }
        catch(System.ComponentModel.Win32Exception)
        {
            // Reading MainModule can fail with Win32Exception, for example when access is denied.
            // In that case the process cannot be ruled out, so it blocks the operation as well
            // instead of being skipped.
            throw new IOException("无法确认 Toolbag 是否已关闭，请先关闭它。");
        }
    }
    /// <summary>
    /// Walks from the root down to the font folder one level at a time, and also checks the
    /// translation folder and the executable. A link at any level would redirect every later read
    /// and write.
    /// </summary>
    static void ValidatePaths(string root){root=Path.GetFullPath(root);NoLink(root);NoLink(Folder(root));NoLink(Path.Combine(root,"toolbag.exe"));NoLink(Path.Combine(root,"data"));NoLink(Path.Combine(root,"data","gui"));NoLink(Path.Combine(root,"data","gui","font"));}
    /// <summary>
    /// Performs the path checks and then calls Compatibility.Profile on the host executable,
    /// discarding its result. Any exception either step throws reaches the caller, and nothing is
    /// written.
    /// </summary>
    public static void Validate(string root){ValidatePaths(root);Compatibility.Profile(Path.Combine(root,"toolbag.exe"));}
    static void ValidateFont(string path,bool latin)
    {
        NoLink(path);
        using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
        {
            // Files under 16384 bytes are rejected in both cases. The upper bound is 8388608 bytes
            // (8 MiB) when latin is true and 167772160 bytes (160 MiB) otherwise; Install uses the
            // larger bound only for the Chinese font it reads from the host's font folder.
            long max=latin?8388608:167772160;if(f.Length<16384||f.Length>max)throw new IOException("字体格式或大小不匹配，请先恢复软件自带字体："+Path.GetFileName(path));
            // All 16 header bytes must be read. Bytes 0–3 must spell "guls", bytes 8–10 "fnt", and
            // byte 11 must be zero; the other header bytes are not checked here.
            byte[] header=new byte[16];if(f.Read(header,0,16)!=16||header[0]!=(byte)'g'||header[1]!=(byte)'u'||header[2]!=(byte)'l'||header[3]!=(byte)'s'||header[8]!=(byte)'f'||header[9]!=(byte)'n'||header[10]!=(byte)'t'||header[11]!=0)throw new IOException("无法识别 Toolbag 自带字体："+Path.GetFileName(path));
        }
    }
    /// <summary>
    /// Confirms that a later Atomic call on this path can succeed, without changing anything. The
    /// target and its temporary sibling must not be links, the target must not be a folder, no
    /// leftover temporary file may exist, and an existing target must be writable and openable for
    /// read-write. The empty using block opens the file and closes it at once, so a file held open
    /// without write sharing fails here rather than in the middle of a write.
    /// </summary>
    static void AtomicPreflight(string path){NoLink(path);string tmp=path+".braderio-tmp";NoLink(tmp);if(Directory.Exists(path))throw new IOException("目标文件路径被文件夹占用："+path);if(File.Exists(tmp)||Directory.Exists(tmp))throw new IOException("上次操作的临时文件尚未清理："+tmp);if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReadOnly)!=0)throw new IOException("目标文件为只读，未修改："+path);using(new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read|FileShare.Write|FileShare.Delete)){}}}
    static void Atomic(string path,byte[] bytes)
    {
        AtomicPreflight(path);
        // written becomes true only after CreateNew has made the temporary file. The finally block
        // therefore deletes only a temporary file that this call created.
        string tmp=path+".braderio-tmp";bool written=false;
        try
        {
            // Flush(true) pushes the bytes to disk before the swap, so the file that replaces the
            // target is complete.
            using(FileStream f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){written=true;f.Write(bytes,0,bytes.Length);f.Flush(true);}
            // File.Replace swaps the staged file over an existing target in one step and keeps no
            // backup copy. File.Move is used when there is no target yet. After either call the
            // temporary file is gone, so the finally block does nothing.
            if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
        }
        finally{if(written&&File.Exists(tmp))File.Delete(tmp);}
    }
    /// <summary>
    /// A null before means the file did not exist beforehand, so rolling back deletes it. Failures
    /// are collected rather than thrown, so the caller can go on restoring the remaining paths and
    /// report every failure together.
    /// </summary>
    static void RollbackFile(string path,byte[] before,List<Exception> errors)
    {
        try{if(before!=null)Atomic(path,before);else{NoLink(path);if(File.Exists(path))File.Delete(path);}}
        catch(Exception exception){errors.Add(new IOException("未能恢复文件："+path,exception));}
    }
    /// <summary>
    /// A missing resource throws IOException, so a bad package stops the run before any file is
    /// written. The whole stream is copied into memory.
    /// </summary>
    static byte[] Resource(string name)
    {
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(stream==null)throw new IOException("安装包资源缺失："+name);using(MemoryStream target=new MemoryStream()){stream.CopyTo(target);return target.ToArray();}}
    }
    static string HashBytes(byte[] bytes){using(SHA256 hasher=SHA256.Create())return BitConverter.ToString(hasher.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Accepts exactly 64 characters in 0-9 or a-f. Upper-case hex is rejected, matching the form
    /// Hash produces; a null attribute from a missing record value also fails here.
    /// </summary>
    static bool IsHash(string value){if(value==null||value.Length!=64)return false;foreach(char c in value)if((c<'0'||c>'9')&&(c<'a'||c>'f'))return false;return true;}
    /// <summary>
    /// Maps a font name to its backup file through a fixed list. Names read from installation.xml
    /// therefore can only ever reach these three backup files, and any other name stops the run.
    /// </summary>
    static string BackupName(string name){switch(name){case "selawik.slug":return "selawik.original";case "segoeui.slug":return "segoeui.original";case "arial.slug":return "arial.original";default:throw new IOException("安装记录中的字体名称不在允许列表内，未修改文件。");}}
    /// <summary>
    /// Returns the single modern font when selawik.slug exists. Otherwise both legacy fonts must
    /// exist and are returned in the order segoeui.slug, arial.slug. Install compares this array
    /// index by index with RecordedFonts, which sorts legacy records into that same order.
    /// </summary>
    static string[] FontLayout(string root)
    {
        string modern=Font(root,"selawik.slug");NoLink(modern);if(File.Exists(modern))return new[]{"selawik.slug"};
        string[] legacy=new[]{"segoeui.slug","arial.slug"};foreach(string name in legacy){string path=Font(root,name);NoLink(path);if(!File.Exists(path))throw new IOException("无法识别此版本的字体目录，请先恢复 Toolbag 原版文件。");}
        // In the legacy case, a folder sitting at the modern font's path is rejected instead of
        // being treated as a missing file.
        if(Directory.Exists(modern))throw new IOException("字体文件路径被文件夹占用："+modern);
        return legacy;
    }
    static XDocument State(string root)
    {
        string state=Path.Combine(Folder(root),"installation.xml");NoLink(state);
        XDocument document=XDocument.Load(state);
        // The record must name this owner and this exact root, compared case-insensitively after
        // normalisation, and must contain a Files element. A missing file or malformed XML makes
        // XDocument.Load throw first.
        if(document.Root==null||document.Root.Name!="BradeRioChinese"||(string)document.Root.Attribute("owner")!="BradeRio.Independent.2"||!string.Equals((string)document.Root.Attribute("root"),Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase)||document.Root.Element("Files")==null)throw new IOException("安装记录不匹配，未修改文件。");
        return document;
    }
    /// <summary>
    /// Before holds the font bytes currently on disk, and BackupBefore holds the current backup
    /// bytes or null when there is no backup. ReplaceBackup decides whether Install rewrites the
    /// backup from Before.
    /// </summary>
    sealed class FontRecord{public string Name,Backup,OriginalHash,InstalledHash;public byte[] Before,BackupBefore;public bool ReplaceBackup;}
    static List<FontRecord> RecordedFonts(XDocument doc)
    {
        List<FontRecord> fonts=new List<FontRecord>();
        XElement node=doc.Root.Element("Fonts");
        // A record without a Fonts element is read as a single modern font whose hashes come from
        // the root's originalFont and installedFont attributes.
        if(node==null)fonts.Add(new FontRecord{Name="selawik.slug",Backup="selawik.original",OriginalHash=(string)doc.Root.Attribute("originalFont"),InstalledHash=(string)doc.Root.Attribute("installedFont")});
        else
        {
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(XElement item in node.Elements())
            {
                // Rejects elements that are not Font, elements without a name, and names repeated
                // regardless of case.
                string name=(string)item.Attribute("name");if(item.Name!="Font"||name==null||!names.Add(name))throw new IOException("字体安装记录重复或无法识别，未修改文件。");
                string backup=BackupName(name);if((string)item.Attribute("backup")!=backup)throw new IOException("字体备份路径不在允许列表内，未修改文件。");
                fonts.Add(new FontRecord{Name=name,Backup=backup,OriginalHash=(string)item.Attribute("originalHash"),InstalledHash=(string)item.Attribute("installedHash")});
            }
            // Only two shapes are accepted: exactly selawik.slug, or exactly segoeui.slug and
            // arial.slug. The layout attribute must agree with the shape found.
            bool modern=fonts.Count==1&&names.Contains("selawik.slug"),legacy=fonts.Count==2&&names.Contains("segoeui.slug")&&names.Contains("arial.slug");
            if((!modern&&!legacy)||(string)node.Attribute("layout")!=(modern?"modern":"legacy"))throw new IOException("字体布局记录不完整，未修改文件。");
            // Puts segoeui.slug first so that the list lines up with FontLayout's order. The
            // comparer only has to tell the two legacy names apart.
            if(legacy)fonts.Sort(delegate(FontRecord a,FontRecord b){return a.Name==b.Name?0:(a.Name=="segoeui.slug"?-1:1);});
            // Install writes the root's originalFont and installedFont from the first font. The
            // two copies must agree, otherwise the record is treated as inconsistent.
            if(fonts[0].OriginalHash!=(string)doc.Root.Attribute("originalFont")||fonts[0].InstalledHash!=(string)doc.Root.Attribute("installedFont"))throw new IOException("字体安装记录不一致，未修改文件。");
        }
        foreach(FontRecord font in fonts)if(!IsHash(font.OriginalHash)||!IsHash(font.InstalledHash))throw new IOException("字体校验记录不完整，未修改文件。");
        return fonts;
    }
    static void ValidateFontResource(byte[] bytes)
    {
        // Applies the same size floor, 160 MiB cap and header letters as ValidateFont, plus the
        // fixed values at offsets 5 to 7. Install uses it only for the embedded Chinese font in
        // the legacy layout.
        if(bytes.Length<16384||bytes.Length>167772160||bytes[0]!=(byte)'g'||bytes[1]!=(byte)'u'||bytes[2]!=(byte)'l'||bytes[3]!=(byte)'s'||bytes[5]!=7||bytes[6]!=0||bytes[7]!=0||bytes[8]!=(byte)'f'||bytes[9]!=(byte)'n'||bytes[10]!=(byte)'t'||bytes[11]!=0)throw new IOException("安装包中的中文字体格式不匹配，未修改文件。");
    }
    public static void Install(string root,bool integrate)
    {
        // The path checks and the running-process check come before any file is read, so a link or
        // a running host stops the run with nothing touched.
        root=Path.GetFullPath(root);ValidatePaths(root);Closed(root);
        string folder=Folder(root);string state=Path.Combine(folder,"installation.xml");NoLink(state);
        // The profile and the host hash are taken up front. A failure in Compatibility.Profile
        // aborts before any write, and the hash later tells whether the host changed since the
        // last install.
        byte[] profile=Compatibility.Profile(Path.Combine(root,"toolbag.exe"));
        string hostHash=Hash(Path.Combine(root,"toolbag.exe"));string hostVersion=Compatibility.Version(Path.Combine(root,"toolbag.exe"));
        string[] layout=FontLayout(root);bool modern=layout.Length==1;
        // In the modern layout the Chinese font is read from the host's own font folder. In the
        // legacy layout it comes from the embedded resource. The same bytes are later written over
        // every font in the layout.
        byte[] chinese;if(modern){string fontPath=Font(root,"notosans_chinese.slug");ValidateFont(fontPath,false);chinese=File.ReadAllBytes(fontPath);}else{chinese=Resource("BradeRioNotoSC.slug");ValidateFontResource(chinese);}
        string installedFontHash=HashBytes(chinese);
        // The presence of installation.xml decides between an upgrade and a fresh install. State
        // validates the record before anything else uses it.
        bool isInstalled=File.Exists(state);XDocument doc=isInstalled?State(root):null;
        List<FontRecord> fonts;
        // The recorded fonts must match the current layout by count and position. For example, a
        // record holding selawik.slug against a disk that now has the legacy pair fails the count
        // check, 1 against 2.
        if(isInstalled){fonts=RecordedFonts(doc);if(fonts.Count!=layout.Length)throw new IOException("软件更新后字体布局已改变，请先恢复旧汉化，再安装新版汉化。");for(int i=0;i<layout.Length;i++)if(fonts[i].Name!=layout[i])throw new IOException("软件字体布局与安装记录不同，请先恢复旧汉化。");}
        else
        {
            // A fresh install accepts a non-empty translation folder only when its sole entry is
            // the manager executable and that file is byte-identical, by hash, to the running
            // assembly.
            if(Directory.Exists(folder)&&Directory.GetFileSystemEntries(folder).Length>0){string[] entries=Directory.GetFileSystemEntries(folder);string own=Path.Combine(folder,"游塑汉化管理.exe");NoLink(own);if(entries.Length!=1||!string.Equals(entries[0],own,StringComparison.OrdinalIgnoreCase)||!File.Exists(own)||Hash(own)!=Hash(Assembly.GetExecutingAssembly().Location))throw new IOException("汉化目录中已有未知文件，未覆盖。请检查："+folder);}
            // New records receive only their names and allow-listed backup names here. The loop
            // below fills in the hashes.
            fonts=new List<FontRecord>();foreach(string name in layout)fonts.Add(new FontRecord{Name=name,Backup=BackupName(name)});
        }
        foreach(FontRecord font in fonts)
        {
            string fontPath=Font(root,font.Name);string backupPath=Path.Combine(folder,font.Backup);
            NoLink(fontPath);NoLink(backupPath);
            font.Before=File.ReadAllBytes(fontPath);string diskHash=HashBytes(font.Before);font.BackupBefore=File.Exists(backupPath)?File.ReadAllBytes(backupPath):null;
            // A fresh install always writes the backup. An upgrade keeps the existing backup
            // unless the loop below finds that the original font has changed.
            font.ReplaceBackup=!isInstalled;
            if(isInstalled)
            {
                // On an upgrade the backup must exist and pass the font checks; a missing file
                // makes ValidateFont throw before BackupBefore is hashed. The backup must also
                // still hash to the recorded original.
                ValidateFont(backupPath,true);if(HashBytes(font.BackupBefore)!=font.OriginalHash)throw new IOException("字体备份已被修改，请先核对备份："+font.Backup);
                // The font on disk is neither the installed nor the original one. If the host
                // executable is unchanged since the record was written, something else edited the
                // font, so the run stops. If the host changed, the current font becomes the new
                // original and its backup is rewritten. For example, an update that shipped a new
                // selawik.slug makes that file the new backup.
                if(diskHash!=font.InstalledHash&&diskHash!=font.OriginalHash)
                {
                    if(hostHash==(string)doc.Root.Attribute("host"))throw new IOException("当前字体已被其他程序修改，请先恢复后再安装："+font.Name);
                    ValidateFont(fontPath,true);font.OriginalHash=diskHash;font.ReplaceBackup=true;
                }
            }
            else
            {
                ValidateFont(fontPath,true);font.OriginalHash=diskHash;
                // A fresh install that finds the Chinese font already in place stops. Backing it
                // up would store the translated font as the original.
                if(diskHash==installedFontHash)throw new IOException("检测到字体已经被替换，请先通过旧汉化的卸载功能恢复软件自带字体。");
            }
            font.InstalledHash=installedFontHash;
        }
        Dictionary<string,byte[]> payloads=new Dictionary<string,byte[]>(),before=new Dictionary<string,byte[]>();
        foreach(string name in Payloads)
        {
            string target=Path.Combine(folder,name);NoLink(target);
            payloads[name]=name=="hook-profile.bin"?profile:Resource(name);
            before[name]=File.Exists(target)?File.ReadAllBytes(target):null;
            if(isInstalled)
            {
                XElement node=doc.Root.Element("Files").Element(name.Replace('.','_'));
                // On an upgrade, an existing payload must match its recorded hash. A file present
                // on disk but absent from the record is also refused.
                if(before[name]!=null&&(node==null||HashBytes(before[name])!=(string)node.Attribute("hash")))throw new IOException("汉化文件已被手动修改，未覆盖："+name);
            }
        }
        string ownTarget=Path.Combine(folder,"游塑汉化管理.exe");NoLink(ownTarget);
        byte[] ownBefore=File.Exists(ownTarget)?File.ReadAllBytes(ownTarget):null;
        // The manager executable is compared only when the record carries managerHash.
        if(isInstalled&&ownBefore!=null&&doc.Root.Attribute("managerHash")!=null&&HashBytes(ownBefore)!=(string)doc.Root.Attribute("managerHash"))throw new IOException("汉化管理程序已被其他程序修改，未覆盖。");
        byte[] stateBefore=File.Exists(state)?File.ReadAllBytes(state):null;
        string currentExe=Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        // When the manager runs from the translation folder itself, it is not copied onto its own
        // file.
        bool copyCurrentExe=!string.Equals(currentExe,ownTarget,StringComparison.OrdinalIgnoreCase);
        // Maps each target path to its bytes before the run, with null meaning absent. The same
        // map feeds the preflight and the rollback. Keys are case-insensitive, and Add throws if
        // two targets resolve to the same path.
        Dictionary<string,byte[]> preflight=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach(KeyValuePair<string,byte[]> pair in before)preflight.Add(Path.Combine(folder,pair.Key),pair.Value);
        preflight.Add(state,stateBefore);
        foreach(FontRecord font in fonts){preflight.Add(Font(root,font.Name),font.Before);if(font.ReplaceBackup)preflight.Add(Path.Combine(folder,font.Backup),font.BackupBefore);}
        if(copyCurrentExe)preflight.Add(ownTarget,ownBefore);
        // Every target is checked before the first write, so a locked or read-only file stops the
        // run with nothing changed.
        foreach(string path in preflight.Keys)AtomicPreflight(path);
        // write adds a path to changed only after Atomic succeeds, so changed lists exactly the
        // files already written, in order.
        List<string> changed=new List<string>();Action<string,byte[]> write=delegate(string path,byte[] bytes){Atomic(path,bytes);changed.Add(path);};
        bool folderExisted=Directory.Exists(folder);Directory.CreateDirectory(folder);
        try
        {
            // Original fonts go into their backups before any font is overwritten. Payloads and
            // the manager follow, then the fonts, and installation.xml comes last, so a record
            // only ever describes a finished install.
            foreach(FontRecord font in fonts)if(font.ReplaceBackup)write(Path.Combine(folder,font.Backup),font.Before);
            foreach(KeyValuePair<string,byte[]> pair in payloads)write(Path.Combine(folder,pair.Key),pair.Value);
            if(copyCurrentExe)write(ownTarget,File.ReadAllBytes(currentExe));
            foreach(FontRecord font in fonts)write(Font(root,font.Name),chinese);
            XElement files=new XElement("Files");foreach(string name in Payloads)files.Add(new XElement(name.Replace('.','_'),new XAttribute("hash",HashBytes(payloads[name]))));
            XElement recordedFonts=new XElement("Fonts",new XAttribute("layout",modern?"modern":"legacy"));
            foreach(FontRecord font in fonts)recordedFonts.Add(new XElement("Font",new XAttribute("name",font.Name),new XAttribute("backup",font.Backup),new XAttribute("originalHash",font.OriginalHash),new XAttribute("installedHash",font.InstalledHash)));
            // managerHash is taken from the manager file now in the folder, whether it was just
            // copied or is the running file itself.
            doc=new XDocument(new XElement("BradeRioChinese",new XAttribute("owner","BradeRio.Independent.2"),new XAttribute("version","2.2.0"),new XAttribute("root",root),new XAttribute("originalFont",fonts[0].OriginalHash),new XAttribute("installedFont",installedFontHash),new XAttribute("host",hostHash),new XAttribute("hostVersion",hostVersion),new XAttribute("managerHash",Hash(ownTarget)),recordedFonts,files));
            write(state,Encoding.UTF8.GetBytes(doc.ToString()));
        }
        catch(Exception first)
        {
            List<Exception> errors=new List<Exception>();
            HashSet<string> replacedFonts=new HashSet<string>(StringComparer.OrdinalIgnoreCase),fontBackups=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Fonts are restored first. If restoring a font fails, its backup path goes into
            // fontBackups so the loop below leaves that backup alone, keeping the only copy of the
            // original font.
            foreach(FontRecord font in fonts)
            {
                string target=Font(root,font.Name),backup=Path.Combine(folder,font.Backup);replacedFonts.Add(target);
                int errorCount=errors.Count;if(changed.Contains(target))RollbackFile(target,font.Before,errors);
                if(errors.Count!=errorCount)fontBackups.Add(backup);
            }
            // Reverts the remaining written files newest first, skipping fonts already handled. A
            // null before value deletes the file, so new payloads and backups disappear and
            // overwritten ones get their old bytes back.
            for(int i=changed.Count-1;i>=0;i--)
            {
                string path=changed[i];if(replacedFonts.Contains(path)||fontBackups.Contains(path))continue;
                RollbackFile(path,preflight[path],errors);
            }
            // The folder is removed only if it did not exist before the run and is now empty.
            try{if(!folderExisted&&Directory.Exists(folder)&&Directory.GetFileSystemEntries(folder).Length==0)Directory.Delete(folder);}catch(Exception cleanup){errors.Add(new IOException("未能清理安装目录："+folder,cleanup));}
            if(errors.Count>0)
            {
                StringBuilder message=new StringBuilder("安装未完成，部分文件未能恢复。请保留汉化目录中的字体备份，并检查以下路径：");
                foreach(Exception error in errors)message.Append(Environment.NewLine).Append(error.Message);
                // The message lists every path that could not be restored. The AggregateException
                // holds the original failure first, followed by each rollback error.
                errors.Insert(0,first);throw new IOException(message.ToString(),new AggregateException(errors));
            }
            // When every file was restored, the original exception is rethrown unchanged.
            throw;
        }
        // Integration runs only after all files and the record are written. A failure there does
        // not undo the install.
        if(integrate)Integration(root);
    }
    static string[] Shortcuts()
    {
        // The shortcuts that Integration creates itself: one on the user's desktop and one in the
        // user's Programs menu. One whose special folder is empty on this system is left out.
        return Array.FindAll(new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"游塑汉化 · Toolbag 5.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"游塑汉化 · Toolbag 5.lnk")},path=>Path.GetDirectoryName(path).Length>0);
    }
    static string[] ShortcutFolders()
    {
        // Search roots for existing shortcuts: user and common desktops, user and common Programs
        // menus, and the pinned-taskbar folder. An empty path returned for a missing special
        // folder is skipped by the callers.
        return new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),@"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar")
        };
    }
    static bool AllowedShortcut(string path,string[] folders)
    {
        path=Path.GetFullPath(path);
        if(!path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase))return false;
        // The path must lie strictly inside a root. Appending the separator stops a root ending in
        // "Desktop" from matching a sibling such as "Desktop2".
        foreach(string folder in folders)if(!string.IsNullOrEmpty(folder)&&path.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return true;
        return false;
    }
    static List<string> ShortcutFiles(string[] folders)
    {
        List<string> files=new List<string>();
        HashSet<string> visited=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Stack<KeyValuePair<string,int>> stack=new Stack<KeyValuePair<string,int>>();
        // Performs an iterative depth-first walk in which each root starts at depth 0.
        foreach(string folder in folders)if(!string.IsNullOrEmpty(folder)&&Directory.Exists(folder))stack.Push(new KeyValuePair<string,int>(folder,0));
        while(stack.Count>0)
        {
            KeyValuePair<string,int> item=stack.Pop();
            // visited prevents a folder being walked twice, for example when two roots resolve to
            // the same place.
            if(!visited.Add(Path.GetFullPath(item.Key)))continue;
            if((File.GetAttributes(item.Key)&FileAttributes.ReparsePoint)!=0)continue;
            string[] entries;
            try{entries=Directory.GetFileSystemEntries(item.Key);}
            catch(UnauthorizedAccessException){continue;}
            catch(IOException){continue;}
            foreach(string entry in entries)
            {
                FileAttributes attributes=File.GetAttributes(entry);
                if((attributes&FileAttributes.ReparsePoint)!=0)continue;
                // Subfolders are pushed only while the current depth is below 8, so the deepest
                // folder searched is 8 levels under a root. Linked folders and linked files are
                // skipped.
                if((attributes&FileAttributes.Directory)!=0){if(item.Value<8)stack.Push(new KeyValuePair<string,int>(entry,item.Value+1));}
                else if(entry.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase))files.Add(entry);
            }
        }
        return files;
    }
    static XDocument ShortcutRecord(string root)
    {
        string path=Path.Combine(Folder(root),"shortcut-backups.xml");NoLink(path);
        // A missing record starts empty, tagged with this root. An existing record must belong to
        // this root, or no shortcut is touched.
        if(!File.Exists(path))return new XDocument(new XElement("BradeRioShortcuts",new XAttribute("root",Path.GetFullPath(root))));
        XDocument doc=XDocument.Load(path);
        if(doc.Root.Name!="BradeRioShortcuts"||!string.Equals((string)doc.Root.Attribute("root"),Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase))throw new IOException("快捷方式备份记录不匹配，未修改入口。");
        return doc;
    }
    public static void RedirectExistingShortcuts(string root,string[] folders)
    {
        root=Path.GetFullPath(root);
        string folder=Folder(root),toolbag=Path.Combine(root,"toolbag.exe"),starter=Path.Combine(folder,"BradeRioStart.exe");
        XDocument doc=ShortcutRecord(root);
        dynamic shell=Shell();
        // Only shortcuts whose target is the host executable under this root are retargeted. Once
        // a shortcut points at the starter it no longer matches, so a repeat run never overwrites
        // its stored original.
        foreach(string shortcut in ShortcutFiles(folders))
        {
            if(!AllowedShortcut(shortcut,folders))continue;
            string target;
            // Shortcuts that WScript.Shell cannot read are skipped.
            try{target=(string)shell.CreateShortcut(shortcut).TargetPath;}
            catch(System.Runtime.InteropServices.COMException){continue;}
            if(!string.Equals(target,toolbag,StringComparison.OrdinalIgnoreCase))continue;
            NoLink(shortcut);byte[] before=File.ReadAllBytes(shortcut);
            // Shortcuts larger than 131072 bytes (128 KiB) are skipped. RestoreExistingShortcuts
            // rejects backups over the same size.
            if(before.Length>131072)continue;
            string probe=shortcut+".braderio.lnk";NoLink(probe);
            // A leftover probe file aborts the whole pass rather than being overwritten.
            if(File.Exists(probe))throw new IOException("快捷方式临时文件已存在："+probe);
            string installedHash;byte[] bytes;
            try
            {
                // The shortcut is edited on a copy, so the real file is only ever replaced whole
                // by Atomic. The probe is deleted in all cases.
                File.WriteAllBytes(probe,before);
                dynamic link=shell.CreateShortcut(probe);link.TargetPath=starter;
                // Preserve Toolbag's resource icon even when this template shortcut does not define one
                // explicitly; the shell reports an unset icon as ",0", a location with no file.
                if(string.IsNullOrEmpty(((string)link.IconLocation)?.Split(',')[0]))link.IconLocation=toolbag+",0";link.Save();
                bytes=File.ReadAllBytes(probe);installedHash=Hash(probe);
            }
            finally{if(File.Exists(probe))File.Delete(probe);}
            XElement record=null;
            foreach(XElement item in doc.Root.Elements("Shortcut"))if(string.Equals((string)item.Attribute("path"),shortcut,StringComparison.OrdinalIgnoreCase)){record=item;break;}
            if(record==null){record=new XElement("Shortcut",new XAttribute("path",shortcut));doc.Root.Add(record);}
            // The entry keeps the original shortcut bytes as Base64 together with the hash of the
            // edited version. Restore compares against that hash to see whether the shortcut was
            // changed since.
            record.SetAttributeValue("installedHash",installedHash);record.Value=Convert.ToBase64String(before);
            // The record is saved before the shortcut is replaced, so the original bytes are
            // stored before the file changes.
            Atomic(Path.Combine(folder,"shortcut-backups.xml"),Encoding.UTF8.GetBytes(doc.ToString()));
            Atomic(shortcut,bytes);
        }
    }
    public static void RestoreExistingShortcuts(string root,string[] folders)
    {
        string folder=Folder(root),recordPath=Path.Combine(folder,"shortcut-backups.xml");
        // With no record there is nothing to restore.
        if(!File.Exists(recordPath))return;
        XDocument doc=ShortcutRecord(root);
        List<XElement> removed=new List<XElement>();
        foreach(XElement item in doc.Root.Elements("Shortcut"))
        {
            string path=(string)item.Attribute("path");
            // Every recorded path must lie inside the allowed roots.
            if(string.IsNullOrEmpty(path)||!AllowedShortcut(path,folders))throw new IOException("快捷方式备份路径不在允许的入口目录内。");
            NoLink(path);
            // A shortcut that no longer exists simply has its entry dropped.
            if(!File.Exists(path)){removed.Add(item);continue;}
            // A shortcut whose hash differs from the stored one was changed since, so it is left
            // alone and its entry is kept for later.
            if(Hash(path)!=(string)item.Attribute("installedHash"))continue;
            byte[] original=Convert.FromBase64String(item.Value);if(original.Length>131072)throw new IOException("快捷方式备份过大。");
            Atomic(path,original);removed.Add(item);
        }
        foreach(XElement item in removed)item.Remove();
        // The record file is deleted once no entries remain. Otherwise it is rewritten with the
        // remaining entries.
        if(!doc.Root.HasElements)File.Delete(recordPath);else Atomic(recordPath,Encoding.UTF8.GetBytes(doc.ToString()));
    }
    /// <summary>
    /// Creates the WScript.Shell COM object through its ProgID, with Visual Basic's CreateObject,
    /// and returns it for late-bound use through dynamic.
    /// </summary>
    static object Shell(){return Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");}
    static void Integration(string root)
    {
        string folder=Folder(root),starter=Path.Combine(folder,"BradeRioStart.exe");
        dynamic shell=Shell();
        // Creates or overwrites the two fixed shortcuts so they launch the starter with the host's
        // icon.
        foreach(string shortcutPath in Shortcuts())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
            dynamic shortcut=shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath=starter;shortcut.WorkingDirectory=root;shortcut.Description="游塑汉化 · Toolbag 5 · 微信 support-example";
            shortcut.IconLocation=Path.Combine(root,"toolbag.exe")+",0";shortcut.Save();
        }
        RedirectExistingShortcuts(root,ShortcutFolders());
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName","游塑汉化（Toolbag 5）");key.SetValue("DisplayVersion","2.2.0");key.SetValue("Publisher","游塑");
            key.SetValue("InstallLocation",folder);key.SetValue("DisplayIcon",Path.Combine(root,"toolbag.exe"));
            // The uninstall command runs the manager in the translation folder with --restore-ui
            // and the quoted root.
            key.SetValue("UninstallString","\""+Path.Combine(folder,"游塑汉化管理.exe")+"\" --restore-ui \""+root+"\"");
            key.SetValue("URLInfoAbout","https://shop.example/");key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);
        }
    }
    public static void Restore(string root,bool integrate)
    {
        // Applies the same guards as Install before anything is read.
        root=Path.GetFullPath(root);ValidatePaths(root);Closed(root);
        string folder=Folder(root),state=Path.Combine(folder,"installation.xml");
        // A missing or mismatched record stops the restore before any file changes.
        XDocument doc=State(root);List<FontRecord> fonts=RecordedFonts(doc);
        Dictionary<string,byte[]> operations=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach(FontRecord font in fonts)
        {
            string fontPath=Font(root,font.Name),backupPath=Path.Combine(folder,font.Backup);
            NoLink(fontPath);NoLink(backupPath);
            // Both the font and its backup must exist, or ReadAllBytes throws before anything
            // changes.
            font.Before=File.ReadAllBytes(fontPath);font.BackupBefore=File.ReadAllBytes(backupPath);
            if(HashBytes(font.BackupBefore)!=font.OriginalHash)throw new IOException("原版字体备份不匹配，未恢复："+font.Backup);
            // A font that already equals the original is accepted, so a restore can be repeated
            // after a partial run.
            string diskHash=HashBytes(font.Before);if(diskHash!=font.InstalledHash&&diskHash!=font.OriginalHash)throw new IOException("字体已被其他程序修改，未覆盖："+font.Name);
            // Maps each path to its bytes before the run. The map serves both the preflight and
            // the rollback.
            operations.Add(fontPath,font.Before);operations.Add(backupPath,font.BackupBefore);
        }
        List<string> own=new List<string>();
        foreach(string name in Payloads)
        {
            string path=Path.Combine(folder,name);NoLink(path);XElement file=doc.Root.Element("Files").Element(name.Replace('.','_'));
            // Only payloads whose bytes match the recorded hash are deleted. Changed or unrecorded
            // files stay, which also keeps the folder from being removed at the end.
            if(File.Exists(path)&&file!=null){byte[] content=File.ReadAllBytes(path);if(HashBytes(content)==(string)file.Attribute("hash")){operations.Add(path,content);own.Add(path);}}
        }
        string ownExe=Path.Combine(folder,"游塑汉化管理.exe");NoLink(ownExe);
        // The manager is deleted only when it is not the running assembly and its hash matches
        // managerHash or no hash was recorded.
        if(File.Exists(ownExe)&&!string.Equals(Assembly.GetExecutingAssembly().Location,ownExe,StringComparison.OrdinalIgnoreCase))
        {
            byte[] content=File.ReadAllBytes(ownExe);
            if(doc.Root.Attribute("managerHash")==null||HashBytes(content)==(string)doc.Root.Attribute("managerHash")){operations.Add(ownExe,content);own.Add(ownExe);}
        }
        operations.Add(state,File.ReadAllBytes(state));
        foreach(string path in operations.Keys)AtomicPreflight(path);
        List<string> changed=new List<string>();
        try
        {
            // Fonts are restored first. Payloads and backups are deleted after that, and
            // installation.xml goes last, so the record and backups survive for a retry until the
            // very end.
            foreach(FontRecord font in fonts){string fontPath=Font(root,font.Name);Atomic(fontPath,font.BackupBefore);changed.Add(fontPath);}
            // Shortcut restores are not added to changed, so the rollback below leaves them as
            // restored.
            if(integrate)RestoreExistingShortcuts(root,ShortcutFolders());
            foreach(string path in own){File.Delete(path);changed.Add(path);}
            foreach(FontRecord font in fonts){string backup=Path.Combine(folder,font.Backup);File.Delete(backup);changed.Add(backup);}
            File.Delete(state);changed.Add(state);
        }
        catch(Exception first)
        {
            List<Exception> errors=new List<Exception>();
            HashSet<string> replacedFonts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(FontRecord font in fonts)replacedFonts.Add(Font(root,font.Name));
            // Non-font changes are undone newest first, recreating deleted payloads, backups and
            // the record from their captured bytes.
            for(int i=changed.Count-1;i>=0;i--)if(!replacedFonts.Contains(changed[i]))RollbackFile(changed[i],operations[changed[i]],errors);
            // A font is switched back to its translated bytes only when its backup is verified as
            // restored with the original hash. Otherwise the restored original font stays in place
            // and an error is reported, so the original font is never left without a copy.
            foreach(FontRecord font in fonts)
            {
                string target=Font(root,font.Name),backup=Path.Combine(folder,font.Backup);
                if(!changed.Contains(target))continue;
                bool verified=false;try{NoLink(backup);verified=File.Exists(backup)&&Hash(backup)==font.OriginalHash;}catch(Exception checkError){errors.Add(new IOException("无法确认字体备份："+backup,checkError));}
                if(verified)RollbackFile(target,font.Before,errors);else errors.Add(new IOException("备份未能恢复，已保留恢复后的原版字体："+target));
            }
            if(errors.Count>0)
            {
                StringBuilder message=new StringBuilder("恢复未完成，请保留现有字体和汉化目录中的备份，并检查以下路径：");
                foreach(Exception error in errors)message.Append(Environment.NewLine).Append(error.Message);
                errors.Insert(0,first);throw new IOException(message.ToString(),new AggregateException(errors));
            }
            throw;
        }
        // Removes the fixed shortcuts only if they still point at the starter, and removes the
        // uninstall key only if it names this folder.
        if(integrate)
        {
            dynamic shell=Shell();
            foreach(string shortcutPath in Shortcuts())if(File.Exists(shortcutPath)){dynamic shortcut=shell.CreateShortcut(shortcutPath);if(string.Equals((string)shortcut.TargetPath,Path.Combine(folder,"BradeRioStart.exe"),StringComparison.OrdinalIgnoreCase))File.Delete(shortcutPath);}
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath))if(key!=null&&string.Equals((string)key.GetValue("InstallLocation"),folder,StringComparison.OrdinalIgnoreCase))Registry.CurrentUser.DeleteSubKey(RegistryPath,false);
        }
        // The folder is deleted only when empty. Leftover files, or a manager running from the
        // folder, keep it in place.
        if(Directory.GetFileSystemEntries(folder).Length==0)Directory.Delete(folder);
    }
}
