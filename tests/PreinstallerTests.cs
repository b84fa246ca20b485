using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class PreinstallerTests
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

    // Runs the built preinstaller the way a user does, through mono, and returns its exit code
    // and everything it printed.
    internal static (int ExitCode, string Output) Run(string exe, params string[] args)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(exe);
        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        using (Process process = Process.Start(startInfo))
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            string errors = process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the preinstaller did not exit");
            return (process.ExitCode, output.Result + errors);
        }
    }

    [Fact]
    public void WrongArgumentsExitWithTwoAndShowNothing()
    {
        string exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "ProgramPreinstaller.exe");
        Assert.Equal((2, ""), Run(exe, "--unknown"));
        Assert.Equal((2, ""), Run(exe, "--verify", "--all-users"));
    }
}
