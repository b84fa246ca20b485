/*
 * Launches a setup executable only after checking its exact size and SHA-256 hash. Main reads one
 * optional switch, lets only one interactive instance run at a time, and hands off to Run. Run
 * uses the setup file beside the executable, or downloads it into a fresh temporary folder when it
 * is missing or an online check is asked for. Downloads go through DownloadSetup and ReceiveSetup,
 * with a cancellable progress dialog in interactive mode. The hashed file stays open while the
 * setup starts, and the process exit code becomes the preinstaller's exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class ProgramPreinstaller
{
    private const int ErrorCancelled = 1223;
    private const int BufferSize = 131072;

    [STAThread]
    private static int Main(string[] args)
    {
        // Only one argument is recognised; "--verify-online" implies verification as well, so one
        // switch sets both flags.
        bool verifyOnline = args.Length == 1 && args[0] == "--verify-online";
        bool verify = verifyOnline || args.Length == 1 && args[0] == "--verify";
        string installScope = args.Length == 1 && args[0] == "--all-users"
            ? " /ALLUSERS"
            : args.Length == 1 && args[0] == "--current-user" ? " /CURRENTUSER" : "";
        // An unknown switch, or more than one argument, ends with exit code 2 before any file or
        // network work.
        if (args.Length != 0 && !verify && installScope.Length == 0)
        {
            return 2;
        }
        // Verification runs skip the mutex, so they can run alongside an interactive install.
        if (verify)
        {
            return Run(true, verifyOnline, installScope);
        }
        bool createdNew;
        using (Mutex mutex = new Mutex(true, "Local\\SelsalinDesktop.Preinstaller." + ProgramPackage.Id.ToString(CultureInfo.InvariantCulture), out createdNew))
        {
            // A second interactive instance exits with 0 and shows nothing, leaving the first one
            // to finish.
            if (!createdNew)
            {
                return 0;
            }
            try
            {
                return Run(false, false, installScope);
            }
            finally
            {
                // The mutex was created owned by this thread, so it is released only on the path
                // where createdNew was true.
                mutex.ReleaseMutex();
            }
        }
    }

    private static int Run(bool verifyOnly, bool verifyOnline, string installScope)
    {
        string tempDirectory = null;
        try
        {
            string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProgramPackage.SetupFile);
            // An online check always downloads, even when a local copy exists, so it tests the
            // server copy rather than the local one.
            bool download = verifyOnline || !File.Exists(setup);
            if (download)
            {
                // An offline check with no local file has nothing to verify and fails with a
                // message to place the file next to the preinstaller.
                if (!verifyOnline && verifyOnly || ProgramPackage.DownloadUrl.Length == 0)
                {
                    throw new IOException("Umieść plik SelsalinDesktop.exe w tym samym folderze co preinstalator.");
                }
                // A GUID-named folder gives each run its own path, which the CreateNew mode in
                // ReceiveSetup relies on.
                tempDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SelsalinSetup-" + Guid.NewGuid().ToString("N"))).FullName;
                setup = Path.Combine(tempDirectory, ProgramPackage.SetupFile);
            }
            if (verifyOnline)
            {
                // The online check downloads here without progress reporting; the same-file check
                // then happens below in OpenVerifiedSetup.
                DownloadSetup(setup, null);
            }
            Process process;
            // The verified stream stays open with FileShare.Read until after Process.Start, so no
            // other handle can rewrite the hashed file before it is launched. A null stream means
            // the user cancelled the download.
            using (FileStream verified = download && !verifyOnly ? DownloadSetupWithProgress(setup) : OpenVerifiedSetup(setup))
            {
                if (verified == null)
                {
                    return ErrorCancelled;
                }
                if (verifyOnly)
                {
                    return 0;
                }
                ProcessStartInfo startInfo = new ProcessStartInfo(setup,
                    "/SELSALINPROGRAM=" + ProgramPackage.Id.ToString(CultureInfo.InvariantCulture) + " " +
                    QuoteArgument("/SELSALINPROGRAMNAME=" + ProgramPackage.Title) + installScope);
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = Path.GetDirectoryName(setup);
                process = Process.Start(startInfo);
            }
            using (process)
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // Verification modes report failure only through exit code 1; interactive runs also
            // show the exception message.
            if (!verifyOnly)
            {
                MessageBox.Show(ex.Message, ProgramPackage.Title + " · Selsalin Desktop", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return 1;
        }
        finally
        {
            if (tempDirectory != null)
            {
                try
                {
                    // Deletion errors are swallowed, so a leftover temporary folder never changes
                    // the exit code already chosen.
                    Directory.Delete(tempDirectory, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Quotes one argument under the usual Windows command-line rules. Backslashes are doubled only
    /// before a quote or the end, and each quote is escaped. For example, a\"b has one backslash
    /// and a quote, giving 2*1+1 = 3 backslashes and the result "a\\\"b". A trailing backslash
    /// becomes two, so it cannot escape the closing quote.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        return "\"" + Regex.Replace(value, "(\\\\*)(\"|$)",
            match => new string('\\', 2 * match.Groups[1].Length + match.Groups[2].Length) + match.Groups[2].Value) + "\"";
    }

    /// <summary>
    /// Returns the open stream, positioned at its end, only if the size and hash both match; the
    /// caller owns it and must dispose it. Any failure or cancellation disposes the stream and
    /// rethrows.
    /// </summary>
    private static FileStream OpenVerifiedSetup(string setup, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        FileStream stream = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The cheap length check comes first, so a file of the wrong size is rejected without
            // being hashed.
            if (stream.Length != ProgramPackage.SetupSize)
            {
                throw VerificationFailed();
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[BufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                cancellationToken.ThrowIfCancellationRequested();
                sha.TransformFinalBlock(buffer, 0, 0);
                // The hex digest is compared case-insensitively with the stored hash.
                if (!string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), ProgramPackage.SetupHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw VerificationFailed();
                }
            }
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static IOException VerificationFailed()
    {
        return new IOException("Weryfikacja instalatora nie powiodła się. Użyj pliku z tego samego zestawu.");
    }

    private static FileStream DownloadSetupWithProgress(string setup)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Shows a modal dialog while a background task downloads and verifies the file. It returns
        // the verified stream, returns null on cancellation, and lets download or verification
        // errors reach Run.
        using (Form dialog = new Form
        {
            Text = ProgramPackage.Title + " · Selsalin Desktop",
            ClientSize = new Size(460, 160),
            AutoScaleMode = AutoScaleMode.Font,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ControlBox = true,
            MaximizeBox = false,
            MinimizeBox = false
        })
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
        using (CancellationTokenSource cancellation = new CancellationTokenSource())
        {
            Label stage = new Label { Text = "Pobieranie pełnej wersji programu…", AutoSize = true, Location = new Point(20, 20) };
            ProgressBar bar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                AccessibleName = "Postęp pobierania instalatora",
                Location = new Point(20, 54),
                Size = new Size(420, 22)
            };
            Label details = new Label { Text = "Łączenie z serwerem pobierania…", AutoSize = true, Location = new Point(20, 92) };
            Button cancel = new Button { Text = "Anuluj", Location = new Point(340, 114), Size = new Size(100, 28) };
            dialog.Controls.AddRange(new Control[] { stage, bar, details, cancel });
            dialog.CancelButton = cancel;
            // DialogResult.None keeps the cancel button from closing the dialog by itself; closing
            // is left to the timer once the task ends.
            cancel.DialogResult = DialogResult.None;

            Action cancelDownload = () =>
            {
                // Repeated cancel clicks or close attempts are ignored after the first request.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
                cancel.Enabled = false;
                stage.Text = "Anulowanie pobierania…";
                cancellation.Cancel();
            };
            cancel.Click += (sender, e) => cancelDownload();

            // The worker thread writes this counter and the UI timer reads it, so Interlocked
            // keeps the 64-bit value from tearing.
            long received = 0L;
            Task<FileStream> transfer = null;
            dialog.Shown += (sender, e) =>
            {
                // The transfer starts only after the dialog is shown, so a dialog closed earlier
                // leaves transfer null.
                transfer = Task.Run(() =>
                {
                    DownloadSetup(setup, bytes => Interlocked.Exchange(ref received, bytes), cancellation.Token);
                    return OpenVerifiedSetup(setup, cancellation.Token);
                });
                timer.Start();
            };
            dialog.FormClosing += (sender, e) =>
            {
                if (transfer == null)
                {
                    cancelDownload();
                    return;
                }
                // A stopped timer means the Tick handler itself is closing the dialog after the
                // task finished, so the close is allowed.
                if (!timer.Enabled)
                {
                    return;
                }
                // While the task runs, closing is blocked and turned into a cancel request; the
                // dialog closes once the task notices it.
                e.Cancel = true;
                cancelDownload();
            };
            timer.Tick += (sender, e) =>
            {
                if (transfer.IsCompleted)
                {
                    timer.Stop();
                    dialog.Close();
                    return;
                }
                // After a cancel request, progress updates stop so the cancelling text stays
                // visible.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
                long bytes = Interlocked.Read(ref received);
                if (bytes == 0L)
                {
                    return;
                }
                // Example: 181869492 of 363738984 bytes gives 50%, shown as 181.9 of 363.7 MB.
                // Because ReceiveSetup never lets the count pass the size, 100% appears only when
                // the download is complete and hashing is under way.
                int percent = (int)(100d * bytes / ProgramPackage.SetupSize);
                bar.Style = ProgressBarStyle.Continuous;
                bar.Value = percent;
                stage.Text = percent == 100 ? "Sprawdzanie pobranego instalatora…" : "Pobieranie pełnej wersji programu…";
                details.Text = string.Format(CultureInfo.GetCultureInfo("pl-PL"), "{0}%  ·  {1:N1} z {2:N1} MB",
                    percent, bytes / 1e6, ProgramPackage.SetupSize / 1e6);
            };

            dialog.ShowDialog();
            if (transfer == null)
            {
                return null;
            }
            FileStream result;
            try
            {
                result = transfer.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException not caused by this token is treated as a real
                // failure.
                if (!cancellation.IsCancellationRequested)
                {
                    throw;
                }
                return null;
            }
            // If the user cancelled just as the task succeeded, the cancel still wins and the
            // verified stream is closed.
            if (!cancellation.IsCancellationRequested)
            {
                return result;
            }
            result.Dispose();
            return null;
        }
    }

    private static void DownloadSetup(string destination, Action<long> reportBytes, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Forces TLS 1.2 for the whole process, and turns off redirects so that only a direct 200
        // response is accepted.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ProgramPackage.DownloadUrl);
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        // Cancelling aborts the request, which makes blocking calls fail with WebException or
        // IOException. The catches below turn those failures into OperationCanceledException when
        // the token was cancelled, and rethrow the original error otherwise.
        using (cancellationToken.Register(request.Abort))
        {
            try
            {
                ReceiveSetup(request, destination, reportBytes, cancellationToken);
            }
            catch (WebException)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
            catch (IOException)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }
    }

    private static void ReceiveSetup(HttpWebRequest request, string destination, Action<long> reportBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream source = response.GetResponseStream())
        using (FileStream target = new FileStream(destination, FileMode.CreateNew))
        {
            // A ContentLength of -1 means the length is unknown; then only the byte count checks
            // below guard the size.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength >= 0L && response.ContentLength != ProgramPackage.SetupSize)
            {
                throw new IOException("Serwer zwrócił nieoczekiwany plik instalatora.");
            }
            byte[] buffer = new byte[BufferSize];
            long total = 0L;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                total += read;
                // The data is rejected before writing once it passes the expected size, so an
                // oversized response never grows past that limit on disk.
                if (total > ProgramPackage.SetupSize)
                {
                    throw new IOException("Pobrany instalator przekracza dozwolony rozmiar.");
                }
                target.Write(buffer, 0, read);
                if (reportBytes != null)
                {
                    // Reports the running total, not the size of each chunk.
                    reportBytes(total);
                }
            }
            if (total != ProgramPackage.SetupSize)
            {
                throw new IOException("Pobrany instalator jest niekompletny.");
            }
        }
    }
}
