// Stand-in for the Selsalin Desktop installer (a host program that can't be had here). It installs
// nothing: it prints the arguments it got and its working folder, so a caller can see how it was
// started, and exits with the number in STANDIN_EXIT_CODE, 0 when that is unset.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class SelsalinDesktop
{
    private static int Main(string[] args)
    {
        // Each argument in brackets, so the way the command line was split shows as well.
        Console.WriteLine("SelsalinDesktop " + string.Join(" ", args.Select(arg => "[" + arg + "]")) + " in " + Directory.GetCurrentDirectory());
        string exitCode = Environment.GetEnvironmentVariable("STANDIN_EXIT_CODE");
        return string.IsNullOrEmpty(exitCode) ? 0 : int.Parse(exitCode, CultureInfo.InvariantCulture);
    }
}
