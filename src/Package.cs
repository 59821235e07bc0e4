/*
 * Shows a fixed-size dialog, or acts as a command-line tool, to install, remove or check the
 * translation in a chosen folder. Both action buttons go through Run, which passes the folder box
 * text to Engine and reports the outcome in the status label and a message box. When Main is given
 * exactly two arguments, it calls Engine directly instead and reports through its exit code and an
 * error file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal class Package : Form
{
    const string Website = "https://shop.example/";
    TextBox folder = new TextBox();
    Label status = new Label();
    Button install = new Button(), restore = new Button();
    public Package()
    {
        Text = "星译汉化 · Toolbag 5"; Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        ClientSize = new System.Drawing.Size(640, 370); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        var title = new Label{Text="星译汉化", Font=new System.Drawing.Font(Font.FontFamily,22F,System.Drawing.FontStyle.Bold), AutoSize=true, Location=new System.Drawing.Point(28,22)};
        var subtitle = new Label{Text="Toolbag 5.0 系列 · 自动识别兼容版本 · Windows 64 位", AutoSize=true, Location=new System.Drawing.Point(30,76)};
        var folderLabel = new Label{Text="选择 Toolbag 安装目录", AutoSize=true, Location=new System.Drawing.Point(30,118)};
        // Guess runs once at startup; whatever the box holds at click time is passed to Engine
        // exactly as typed.
        folder.SetBounds(30,148,480,30); folder.Text=Guess();
        var pick=new Button{Text="浏览…"}; pick.SetBounds(520,146,88,32); pick.Click+=delegate{using var d=new FolderBrowserDialog{Description="选择包含 toolbag.exe 的目录", SelectedPath=folder.Text}; if(d.ShowDialog()==DialogResult.OK)folder.Text=d.SelectedPath;};
        var notice=new Label{Text="安装前请保存工程并关闭 Toolbag。\n安装后可从原 Toolbag 5 图标或“星译汉化”图标打开。", AutoSize=true, Location=new System.Drawing.Point(30,191)};
        install.Text="安装 / 更新"; install.SetBounds(30,248,175,42); install.Click+=delegate{Run(false);};
        restore.Text="恢复英文"; restore.SetBounds(220,248,150,42); restore.Click+=delegate{Run(true);};
        var site=new LinkLabel{Text="星译汉化 · 网站", AutoSize=true, Location=new System.Drawing.Point(30,326)}; site.LinkClicked+=delegate{Process.Start(new ProcessStartInfo(Website){UseShellExecute=true});};
        var contact=new LinkLabel{Text="联系方式：微信 contact-demo", AutoSize=true, Location=new System.Drawing.Point(340,326)}; contact.LinkClicked+=delegate{Clipboard.SetText("contact-demo"); MessageBox.Show("微信：contact-demo\n已复制到剪贴板。","星译汉化");};
        status.SetBounds(30,298,570,24); status.ForeColor=System.Drawing.Color.DimGray; status.Text="新编写的启动器、显示模块和词典 · 支持字体备份及恢复";
        Controls.AddRange(new Control[]{title,subtitle,folderLabel,folder,pick,notice,install,restore,site,contact,status});
    }
    static string Guess()
    {
        var local = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // An installer kept in a subfolder of the install, recognised by installation.xml beside
        // it, yields the parent folder.
        if (File.Exists(Path.Combine(local, "installation.xml"))) return Directory.GetParent(local).FullName;
        string[] all = {@"D:\program files\Marmoset\Toolbag 5", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Marmoset\\Toolbag 5")};
        foreach (var p in all) if (File.Exists(Path.Combine(p, "toolbag.exe"))) return p;
        // When no candidate holds the executable, the first fixed path is still offered for the
        // user to correct.
        return @"D:\program files\Marmoset\Toolbag 5";
    }
    void Run(bool remove)
    {
        // Disabling both buttons stops a second run from starting during this one; finally
        // re-enables them even when Engine throws.
        install.Enabled = restore.Enabled = false; Cursor = Cursors.WaitCursor;
        try
        {
            if (remove) Engine.Restore(folder.Text, true); else Engine.Install(folder.Text, true);
            status.Text = remove ? "已恢复原版字体，可以从原 Toolbag 快捷方式启动。" : "安装完成！原 Toolbag 5 快捷方式已接入汉化启动器。";
            MessageBox.Show(status.Text, "星译汉化", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { status.Text="未完成，请按提示处理。"; MessageBox.Show(ex.Message, "星译汉化", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { install.Enabled=restore.Enabled=true; Cursor=Cursors.Default; }
    }
    [STAThread] static int Main(string[] args)
    {
        // Only exactly two arguments with one of these three modes take the console path; anything
        // else, --restore-ui included, opens the window.
        if (args.Length==2 && (args[0]=="--install" || args[0]=="--restore" || args[0]=="--check"))
        {
            // Returns 0 on success and 1 on any exception, after writing the exception's full text
            // as UTF-8 beside the installer; an IOException or a denied access while writing is
            // swallowed so the exit code still comes back.
            try {
                if (args[0]=="--install") Engine.Install(args[1],true);
                else if (args[0]=="--restore") Engine.Restore(args[1],true);
                else Engine.Validate(args[1]); return 0;
            }
            catch (Exception ex) { try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"安装错误.txt"), ex.ToString(), Encoding.UTF8); } catch (IOException) {} catch (UnauthorizedAccessException) {} return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        var form=new Package();
        // --restore-ui preloads the folder and starts a restore once the window is first shown,
        // with the same locking and messages as a button click.
        if (args.Length==2 && args[0]=="--restore-ui") { form.folder.Text=args[1]; form.Shown+=delegate{form.Run(true);}; }
        Application.Run(form); return 0;
    }
}
