/// <summary>
/// Holds the fixed data for one installer package: the program number and display title, the setup
/// file name, its expected SHA-256 hash and byte size, and the address it is downloaded from.
/// </summary>
internal static class ProgramPackage
{
    internal const int Id = 109;
    internal const string Title = "Pracownia Ortopedyczna";
    internal const string SetupFile = "SelsalinDesktop.exe";
    internal const string SetupHash = "2EFE7F4835497F5B35DB1DF18C62FB82DCF287B2A07A4514EAED0DECDC91F61A";
    internal const long SetupSize = 363738984L;
    internal static readonly string DownloadUrl = @"https://pobieranie.example/selsalindesktop/SelsalinDesktop-0.14.103.exe";
}
