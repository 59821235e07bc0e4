/*
 * Stand-in for the Windows shell's shortcut object (ProgID WScript.Shell), which this machine
 * lacks; it writes no real .lnk files. It has only the members Engine calls. A shortcut is kept as
 * UTF-8 text, one "Name=value" line for each of its four values; an unset icon reads ",0", as the
 * shell reports it.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

[ProgId("WScript.Shell")]
public class WshShell
{
    public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

public class WshShortcut
{
    readonly string path;
    readonly Dictionary<string, string> values = new Dictionary<string, string> { { "TargetPath", "" }, { "IconLocation", ",0" }, { "WorkingDirectory", "" }, { "Description", "" } };

    /// <summary>
    /// Reads the shortcut at path when there is one; a file that is not in this form throws
    /// COMException, as the shell does for a shortcut it cannot read.
    /// </summary>
    public WshShortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            int equals = line.IndexOf('=');
            if (equals < 0 || !values.ContainsKey(line.Substring(0, equals))) throw new COMException("Unreadable shortcut: " + path);
            values[line.Substring(0, equals)] = line.Substring(equals + 1);
        }
    }

    public string TargetPath { get { return values["TargetPath"]; } set { values["TargetPath"] = value; } }
    public string IconLocation { get { return values["IconLocation"]; } set { values["IconLocation"] = value; } }
    public string WorkingDirectory { get { return values["WorkingDirectory"]; } set { values["WorkingDirectory"] = value; } }
    public string Description { get { return values["Description"]; } set { values["Description"] = value; } }

    public void Save()
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, string> value in values) lines.Add(value.Key + "=" + value.Value);
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }
}
