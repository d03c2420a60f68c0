/*
 * Starts the uninstaller executable in the launcher's own folder and returns an exit code. It
 * returns 0 once that process has started, or 1 after showing any error in a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

internal static class UninstallLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string uninstaller = Path.Combine(appDir, "unins000.exe");

            // A missing uninstaller becomes an exception, so the catch below reports it the same
            // way as any other failure.
            if (!File.Exists(uninstaller))
            {
                throw new FileNotFoundException(
                    "The installed uninstaller is missing. " +
                    "Reinstall Dravira AI Stylize Studio - Cross Platform in the same folder to repair it.");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(uninstaller);
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = appDir;
            Process.Start(startInfo);
            // The launcher does not wait for the uninstaller to exit, so 0 means only that it was
            // started.
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Uninstall Dravira AI Stylize Studio - Cross Platform",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
