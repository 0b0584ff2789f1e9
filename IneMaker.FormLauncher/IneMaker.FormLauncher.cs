/*
 * Opens a form package that sits next to the running launcher by handing it to an installed
 * Cynolor executable. Message language is decided once, from a settings file under AppData or else
 * the UI culture. Main looks for a ".inemaker" file named after the launcher, searches several
 * sources in priority order for Cynolor, and starts it with the package path. Any failure is shown
 * in a message box, and nothing is started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace IneMaker.FormLauncher;

internal static class Program
{
    /// <summary>
    /// Any code starting with "tr", such as "tr-TR", selects Turkish, compared case-insensitively.
    /// </summary>
    private static readonly bool Turkish = ReadLanguage().StartsWith("tr", StringComparison.OrdinalIgnoreCase);

    private static string T(string tr, string en) => Turkish ? tr : en;

    private static string ReadLanguage()
    {
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynolor", "settings.json");
            // A missing or unparseable file falls back to the UI culture, but a file without
            // LanguageCode, or with a null one, yields "tr".
            if (!File.Exists(path))
                return System.Globalization.CultureInfo.CurrentUICulture.Name;

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("LanguageCode", out JsonElement language)
                ? language.GetString() ?? "tr"
                : "tr";
        }
        catch
        {
            return System.Globalization.CultureInfo.CurrentUICulture.Name;
        }
    }

    [STAThread]
    private static void Main()
    {
        string launcher = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? throw new InvalidOperationException("Başlatıcı yolu bulunamadı.");
        // For example, C:\Forms\Survey.exe becomes C:\Forms\Survey.inemaker.
        string packagePath = Path.ChangeExtension(launcher, ".inemaker");
        if (!File.Exists(packagePath))
        {
            System.Windows.Forms.MessageBox.Show(T("Form paketi bulunamadı: ", "Form package not found: ") + packagePath, "ineMaker", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }

        string? exe = FindCynolor(launcher);
        if (exe == null)
        {
            System.Windows.Forms.MessageBox.Show(T("Bu formu açmak için form modunu destekleyen güncel Cynolor sürümü kurulu olmalıdır.", "A current Cynolor version with form mode support must be installed to open this form."), "ineMaker", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }

        // The path is wrapped in quotes so that spaces in it survive as a single argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = true,
            Arguments = "--inemaker-form \"" + packagePath + "\""
        });
    }

    private static string? FindCynolor(string launcher)
    {
        var candidates = new List<string?>();
        string pathFile = Path.ChangeExtension(launcher, ".cynolor-path");
        // The sidecar file is read only when it is at most 4096 bytes, and a read error just skips
        // it.
        if (File.Exists(pathFile) && new FileInfo(pathFile).Length <= 4096)
        {
            try { candidates.Add(File.ReadAllText(pathFile).Trim()); } catch { }
        }
        candidates.Add(Environment.GetEnvironmentVariable("CYNOLOR_EXE"));
        // Per-user App Paths comes before machine-wide, and the key's default (unnamed) value
        // holds the path.
        foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        using (RegistryKey? key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\Cynolor.exe"))
            candidates.Add(key?.GetValue(null) as string);
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cynolor", "Cynolor.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Cynolor", "Cynolor.exe"));

        // Candidates are checked lazily in insertion order, and the first that resolves and passes
        // SupportsFormMode wins.
        return candidates
            .Select(TryFullPath).Where(path => path != null)
            .FirstOrDefault(path => SupportsFormMode(path!));
    }

    private static string? TryFullPath(string? path)
    {
        // Outer whitespace and quotes are stripped, relative paths resolve against the current
        // directory, and invalid paths give null.
        try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim().Trim('"')); }
        catch { return null; }
    }

    private static bool SupportsFormMode(string path)
    {
        if (!File.Exists(path)) return false;
        // A Cynolor folder counts as form-capable only if IneMaker.FormLauncher.exe is also
        // present there.
        return File.Exists(Path.Combine(Path.GetDirectoryName(path) ?? "", "IneMaker.FormLauncher.exe"));
    }
}
