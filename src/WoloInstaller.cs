/*
 * Installs the application by copying an executable embedded in this installer into a folder under
 * Program Files, creating data folders under the common application data folder, and adding two
 * shortcuts through PowerShell. Main first makes sure it runs as administrator. It moves any
 * existing install folder aside, then does all install steps in one block. If any step fails, it
 * restores the moved folder and reports the error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;

internal static class WoloInstaller
{
    private const string ProductName = "WOLO Lite";
    private const string ProductVersion = "2.1.0.3";
    private const string ResourceName = "WOLOLiteExe";

    [STAThread]
    private static int Main()
    {
        try
        {
            // Without admin rights, this process starts a new copy of itself with the "runas" verb
            // and returns 0 at once, so only the elevated copy installs; an exception while
            // starting that copy goes to the outer handler, which returns 1.
            if (!IsAdministrator())
            {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                return 0;
            }

            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);
            string exePath = Path.Combine(installDir, "WOLO_Lite.exe");
            string backupDir = null;

            if (Directory.Exists(installDir))
            {
                // The suffix uses a yyyyMMdd_HHmmss timestamp, so each backup folder gets a
                // distinct name unless two runs fall in the same second.
                backupDir = installDir + "_previous_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                Directory.Move(installDir, backupDir);
            }

            try
            {
                Directory.CreateDirectory(installDir);
                ExtractEmbeddedExe(exePath);

                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
                string[] folders = { "config", "licenses", "activation_requests", "license_evidence", "logs", "exports", "imports", "backups" };
                // CreateDirectory succeeds when a folder already exists, so earlier data is kept;
                // the rollback below does not remove these folders.
                foreach (string folder in folders) Directory.CreateDirectory(Path.Combine(dataDir, folder));

                CreateShortcuts(exePath, installDir);
                MessageBox.Show("WOLO Lite " + ProductVersion + " a \u00e9t\u00e9 install\u00e9 avec succ\u00e8s.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch
            {
                try
                {
                    // Rollback deletes the partly written folder and then puts the backup back in
                    // its place. Errors here are swallowed so that the rethrow reports the first
                    // failure.
                    if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
                    if (backupDir != null && Directory.Exists(backupDir)) Directory.Move(backupDir, installDir);
                }
                catch { }
                throw;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Installation WOLO Lite impossible :\r\n" + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static bool IsAdministrator()
    {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static void ExtractEmbeddedExe(string destination)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        // The resource name must match the embedded file name exactly; a missing resource returns
        // null, which leads to the exception below.
        using (Stream input = asm.GetManifestResourceStream(ResourceName))
        {
            if (input == null) throw new InvalidOperationException("WOLO_Lite.exe embarqu\u00e9 introuvable.");
            using (FileStream output = File.Create(destination)) input.CopyTo(output);
        }
    }

    private static string PsEscape(string s)
    {
        // Doubling a single quote escapes it inside a PowerShell single-quoted literal, so a'b
        // becomes a''b.
        return s.Replace("'", "''");
    }

    private static void CreateShortcuts(string exe, string workingDir)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // DesktopDirectory is the desktop of the user running the elevated process, while
        // CommonPrograms is the all-users Start menu.
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        CreateShortcut(exe, workingDir, Path.Combine(desktop, "WOLO Lite.lnk"));
        CreateShortcut(exe, workingDir, Path.Combine(programs, "WOLO Lite.lnk"));
    }

    private static void CreateShortcut(string exe, string workingDir, string shortcut)
    {
        string script = "$w=New-Object -ComObject WScript.Shell;$s=$w.CreateShortcut('" + PsEscape(shortcut) + "');$s.TargetPath='" + PsEscape(exe) + "';$s.WorkingDirectory='" + PsEscape(workingDir) + "';$s.IconLocation='" + PsEscape(exe) + ",0';$s.Save();";
        // Double quotes in the script are escaped with backslashes so the whole -Command argument
        // stays a single quoted argument.
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // A non-zero PowerShell exit code throws, and Main's rollback then runs. A shortcut that
        // was already created is not removed by that rollback.
        using (Process p = Process.Start(psi)) { p.WaitForExit(); if (p.ExitCode != 0) throw new InvalidOperationException("Cr\u00e9ation des raccourcis impossible."); }
    }
}
