using System.Diagnostics;
using System.IO;

// The child processes share one error file beside the program, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Makes stand-in Toolbag folders and runs Package.exe as a child process, as a user would.
/// </summary>
static class Host
{
    public static readonly string Program = System.AppDomain.CurrentDomain.BaseDirectory;

    public static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tb-" + Path.GetRandomFileName())).FullName; }

    public static string Root(string layout) { string root = NewFolder(); StandIn.Write(root, layout); return root; }

    public static string Font(string root, string name) { return Path.Combine(root, "data", "gui", "font", name); }

    /// <summary>
    /// Runs Package.exe with the arguments, with HOME set to home when given, and returns its exit code;
    /// -1 when Mono reports an unhandled exception, whose exit code is also 1.
    /// </summary>
    public static int Run(string home, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "Package.exe \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false, WorkingDirectory = Program, RedirectStandardError = true };
        if (home != null) start.EnvironmentVariables["HOME"] = home;
        using (Process process = Process.Start(start)) { bool crashed = process.StandardError.ReadToEnd().Contains("Unhandled Exception"); process.WaitForExit(); return crashed ? -1 : process.ExitCode; }
    }
}
