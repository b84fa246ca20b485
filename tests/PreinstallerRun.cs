using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// What every test shares: a fresh folder, copies of the stand-in build, and runs through mono.
public abstract class PreinstallerRun : IDisposable
{
    internal const string StartedWith = "SelsalinDesktop [/SELSALINPROGRAM=109] [/SELSALINPROGRAMNAME=Pracownia Ortopedyczna]";
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    internal static readonly string StandInBuild = Path.Combine(Root, "stubs", "StandInPackage", "bin", "Debug", "net48");
    internal static readonly byte[] Installer = File.ReadAllBytes(Path.Combine(StandInBuild, "SelsalinDesktop.exe"));

    // Each test gets a fresh folder for the preinstaller and, where it needs it, the installer.
    internal readonly string Folder = Directory.CreateTempSubdirectory("preinstaller-test-").FullName;

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }

    internal string Copy(string file)
    {
        File.Copy(Path.Combine(StandInBuild, file), Path.Combine(Folder, file));
        return Path.Combine(Folder, file);
    }

    internal static byte[] ChangedInstaller()
    {
        byte[] bytes = (byte[])Installer.Clone();
        bytes[bytes.Length / 2] ^= 1;
        return bytes;
    }

    // Runs a preinstaller the way a user does, through mono, and returns its exit code and what was
    // printed, by it and by the installer it started. Standard error is left out: under Xvfb, mono's
    // X11 layer at times warns there about the X locale.
    internal static (int ExitCode, string Output) Run(string exe, string[] args, params (string Name, string Value)[] environment)
    {
        return Execute("mono", args.Prepend(exe), environment);
    }

    internal static (int ExitCode, string Output) Execute(string program, IEnumerable<string> args, params (string Name, string Value)[] environment)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        foreach ((string name, string value) in environment)
        {
            startInfo.Environment[name] = value;
        }
        using (Process process = Process.Start(startInfo))
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            // A run that hangs, on a window nobody answers say, fails the test instead of stalling it.
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
                Assert.Fail(program + " did not exit");
            }
            return (process.ExitCode, output.Result.Trim());
        }
    }
}
