using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class PreinstallerTests : IDisposable
{
    internal const string StartedWith = "SelsalinDesktop [/SELSALINPROGRAM=109] [/SELSALINPROGRAMNAME=Pracownia Ortopedyczna]";
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    internal static readonly string StandInBuild = Path.Combine(Root, "stubs", "StandInPackage", "bin", "Debug", "net48");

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

    // Runs a preinstaller the way a user does, through mono, and returns its exit code and
    // everything printed, its own output and that of the installer it started.
    internal static (int ExitCode, string Output) Run(string exe, string[] args, params (string Name, string Value)[] environment)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(exe);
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
            string errors = process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the preinstaller did not exit");
            return (process.ExitCode, (output.Result + errors).Trim());
        }
    }

    [Fact]
    public void WrongArgumentsExitWithTwoAndShowNothing()
    {
        string exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "ProgramPreinstaller.exe");
        Assert.Equal((2, ""), Run(exe, new[] { "--unknown" }));
        Assert.Equal((2, ""), Run(exe, new[] { "--verify", "--all-users" }));
    }

    [Theory]
    [InlineData(new string[0], "")]
    [InlineData(new[] { "--all-users" }, " [/ALLUSERS]")]
    [InlineData(new[] { "--current-user" }, " [/CURRENTUSER]")]
    public void InstallsFromTheInstallerBesideItInItsScope(string[] args, string scope)
    {
        string exe = Copy("ProgramPreinstaller.exe");
        Copy("SelsalinDesktop.exe");
        Assert.Equal((7, StartedWith + scope + " in " + Folder), Run(exe, args, ("STANDIN_EXIT_CODE", "7")));
    }

    [Fact]
    public void VerifyChecksTheInstallerBesideItAndStartsNothing()
    {
        string exe = Copy("ProgramPreinstaller.exe");
        Assert.Equal((1, ""), Run(exe, new[] { "--verify" }));
        string setup = Copy("SelsalinDesktop.exe");
        Assert.Equal((0, ""), Run(exe, new[] { "--verify" }));
        byte[] bytes = File.ReadAllBytes(setup);
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(setup, bytes);
        Assert.Equal((1, ""), Run(exe, new[] { "--verify" }));
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(setup, bytes);
        File.AppendAllText(setup, "x");
        Assert.Equal((1, ""), Run(exe, new[] { "--verify" }));
    }
}
