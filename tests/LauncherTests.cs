using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests
{
    static string Installed(bool withUninstaller)
    {
        string folder = Programs.Folder();
        File.Copy(Path.Combine(Programs.Here, "UninstallLauncher.exe"), Path.Combine(folder, "UninstallLauncher.exe"));
        if (withUninstaller) File.Copy(Programs.Stub("unins000.exe"), Path.Combine(folder, "unins000.exe"));
        return folder;
    }

    [Fact]
    public void StartsTheUninstallerBesideItInItsFolder()
    {
        string folder = Installed(true);
        using (Process launcher = Programs.Mono(Path.Combine(folder, "UninstallLauncher.exe"), "", new ProcessStartInfo { WorkingDirectory = Path.GetTempPath() }))
        {
            bool exited = launcher.WaitForExit(30000);
            if (!exited) launcher.Kill();
            Assert.True(exited);
            Assert.Equal(0, launcher.ExitCode);
        }
        string started = Path.Combine(folder, "unins000.started");
        for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal(folder, File.ReadAllText(started).Trim());
    }

    static string Xdotool(string arguments)
    {
        using (Process xdotool = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string output = xdotool.StandardOutput.ReadToEnd();
            string error = xdotool.StandardError.ReadToEnd();
            xdotool.WaitForExit();
            Assert.True(xdotool.ExitCode == 0, "xdotool " + arguments + ": " + error);
            return output.Split('\n')[0];
        }
    }

    // Needs a display: the README runs the tests under xvfb-run.
    [Fact]
    public void MissingUninstallerShowsTheErrorDialogAndExitsOne()
    {
        string folder = Installed(false);
        using (Process launcher = Programs.Mono(Path.Combine(folder, "UninstallLauncher.exe"), ""))
        {
            string window = Xdotool("search --sync --onlyvisible --name \"Uninstall Dravira AI Stylize Studio - Cross Platform\"");
            Assert.False(launcher.HasExited);
            Xdotool("windowfocus --sync " + window + " key Return");
            Assert.True(launcher.WaitForExit(30000));
            Assert.Equal(1, launcher.ExitCode);
        }
    }
}
