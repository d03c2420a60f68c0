using System;
using System.Diagnostics;
using System.IO;

// Starts the built programs as their users do: each as its own process under mono.
internal static class Programs
{
    public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    public static string Stub(string name)
    {
        for (string dir = Here; dir != null; dir = Path.GetDirectoryName(dir))
        {
            string path = Path.Combine(dir, "stubs", name);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("Build the stand-ins first (see README)", name);
    }

    public static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static Process Mono(string exe, string arguments, ProcessStartInfo info = null)
    {
        info = info ?? new ProcessStartInfo();
        info.FileName = "mono";
        info.Arguments = "\"" + exe + "\" " + arguments;
        info.UseShellExecute = false;
        return Process.Start(info);
    }

    // The downloader with the kernel32 stand-in preloaded and standard input redirected, then closed.
    public static int Downloader(string arguments, out string output)
    {
        var info = new ProcessStartInfo { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.EnvironmentVariables["LD_PRELOAD"] = Stub("libkernel32.so");
        using (Process process = Mono(Path.Combine(Here, "Dravira.Downloads.exe"), arguments, info))
        {
            process.StandardInput.Close();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
