/*
 * Runs the built launcher under mono as Survey.exe beside an empty Survey.inemaker, and checks
 * which Cynolor.exe it started by the single line that host echoes to standard output. Host places
 * a Cynolor.exe in a folder of its own, either the echoing build or an empty file that cannot run,
 * with or without a launcher copy beside it. Launch rebuilds the forms folder, names a first
 * candidate through CYNOLOR_EXE and can name a second in a Survey.cynolor-path file. Each test
 * works in its own temporary folder, which Dispose removes.
 */
using System.Diagnostics;
using Xunit;

namespace Tests;

/// <summary>
/// Runs the built launcher under mono as its users do: copied as Survey.exe beside Survey.inemaker.
/// </summary>
public sealed class FormLauncherTests : IDisposable
{
    // This project builds into tests/bin/<Configuration>/net10.0/, the launcher and the host stand-in
    // into their own bin/<Configuration>/net48/.
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// From tests/bin/Debug/net10.0/, four steps up reach the repository root, and Configuration is
    /// the folder name above net10.0, such as Debug.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string LauncherBin = Path.Combine(Root, "IneMaker.FormLauncher/bin", Configuration, "net48");
    private static readonly string HostStandIn = Path.Combine(Root, "stubs/Cynolor/bin", Configuration, "net48/Cynolor.exe");

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a folder of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void RenamedLauncherOpensItsPackageThroughTheHost()
    {
        string host = Host("install", formMode: true, runs: true);

        // The echoing host prints the form flag and the full path of the package.
        Assert.Equal($"--inemaker-form {Path.Combine(_dir, "forms", "Survey.inemaker")}", Launch(host));
    }

    [Fact]
    public void HostSearchTakesTheFirstFormCapableCandidate()
    {
        // A host that cannot run prints nothing, so the stand-in's line shows which one was started.
        string good = Host("good", formMode: true, runs: true);
        string broken = Host("broken", formMode: true, runs: false);
        string noFormMode = Host("old", formMode: false, runs: false);
        string expected = $"--inemaker-form {Path.Combine(_dir, "forms", "Survey.inemaker")}";

        // The first candidate is an empty file that cannot start, so the expected line can only
        // come from the sidecar's host.
        Assert.Equal(expected, Launch(cynolorExe: broken, sidecar: good));
        // Here the first candidate already qualifies, and the sidecar names a host with no
        // launcher beside it.
        Assert.Equal(expected, Launch(cynolorExe: good, sidecar: noFormMode));
    }

    private string Host(string name, bool formMode, bool runs)
    {
        string dir = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        string exe = Path.Combine(dir, "Cynolor.exe");
        if (runs) File.Copy(HostStandIn, exe);
        else File.WriteAllText(exe, "");
        if (formMode) File.Copy(Path.Combine(LauncherBin, "IneMaker.FormLauncher.exe"), Path.Combine(dir, "IneMaker.FormLauncher.exe"));
        return exe;
    }

    private string Launch(string cynolorExe, string sidecar = null)
    {
        string forms = Path.Combine(_dir, "forms");
        // Cleared so a second Launch in the same test can copy again, since File.Copy without
        // overwrite throws when the target exists.
        if (Directory.Exists(forms)) Directory.Delete(forms, true);
        Directory.CreateDirectory(forms);
        foreach (string file in Directory.GetFiles(LauncherBin, "*.dll"))
            File.Copy(file, Path.Combine(forms, Path.GetFileName(file)));
        File.Copy(Path.Combine(LauncherBin, "IneMaker.FormLauncher.exe"), Path.Combine(forms, "Survey.exe"));
        File.WriteAllText(Path.Combine(forms, "Survey.inemaker"), "");
        // The sidecar holds the host path in double quotes, followed by a newline.
        if (sidecar != null) File.WriteAllText(Path.Combine(forms, "Survey.cynolor-path"), $"\"{sidecar}\"\n");

        var start = new ProcessStartInfo("mono", Path.Combine(forms, "Survey.exe")) { RedirectStandardOutput = true };
        start.Environment["CYNOLOR_EXE"] = cynolorExe;
        using var process = Process.Start(start)!;
        // Reading to the end also waits for the host, which outlives the launcher.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }
}
