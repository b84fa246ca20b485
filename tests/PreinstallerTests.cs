/*
 * Runs the preinstaller without any download: with bad arguments, installing from an installer
 * placed beside it with an optional scope, and running --verify against that file.
 */
using System.IO;
using System.Linq;
using Xunit;

public class PreinstallerTests : PreinstallerRun
{
    [Fact]
    public void WrongArgumentsExitWithTwoAndShowNothing()
    {
        // The program is used in place without copying, because both runs should end before
        // anything is started.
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
        // The scope switch follows the fixed arguments, the installer runs in the preinstaller's
        // folder, and its exit code 7 is returned.
        Assert.Equal((7, StartedWith + scope + " in " + Folder), Run(exe, args, ("STANDIN_EXIT_CODE", "7")));
    }

    [Fact]
    public void VerifyChecksTheInstallerBesideItAndStartsNothing()
    {
        string exe = Copy("ProgramPreinstaller.exe");
        Assert.Equal((1, ""), Run(exe, new[] { "--verify" }));
        string setup = Copy("SelsalinDesktop.exe");
        Assert.Equal((0, ""), Run(exe, new[] { "--verify" }));
        File.WriteAllBytes(setup, ChangedInstaller());
        Assert.Equal((1, ""), Run(exe, new[] { "--verify" }));
        // One appended byte changes the length, so a file whose first bytes all match still fails.
        File.WriteAllBytes(setup, Installer.Append((byte)'x').ToArray());
        Assert.Equal((1, ""), Run(exe, new[] { "--verify" }));
    }
}
