/*
 * Checks whether a local installation is out of date and, if the user agrees, replaces its files
 * from a zip on a server. When the window is shown, RunUpdaterAsync compares the first line of
 * version.ini with a version string fetched from the server. On a mismatch it downloads the zip
 * with live progress and ETA, extracts it into the temp folder, and copies the contents over the
 * launcher folder. Only after that does it rewrite version.ini. The form's labels, progress bar
 * and dot-animation timer are shared by every step, and the speed fields are reset at the start of
 * each download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;

namespace ElnoNia
{
    public class Form1 : Form
    {
        private Label lblPhase;
        private ProgressBar bar;
        private Label lblEta;
        private Timer dotsTimer;
        /// <summary>
        /// Cycles 1..3 and sets how many dots the timer appends to phaseBase.
        /// </summary>
        private int dotCount = 1;
        /// <summary>
        /// Phase text without dots; SetPhase replaces it and the timer adds the dots.
        /// </summary>
        private string phaseBase = "Getting ready";

        /// <summary>
        /// Byte count and elapsed seconds at the previous progress callback, used by UpdateEta to
        /// compute per-interval deltas.
        /// </summary>
        private long lastBytes = 0;
        /// <summary>
        /// Zero or less means no sample yet, so the first measured speed is taken as is.
        /// </summary>
        private double smoothBps = 0; // bytes/sec smoothed
        private double lastSeconds = 0;
        /// <summary>
        /// Started fresh for each download, read by UpdateEta and stopped when the download
        /// completes.
        /// </summary>
        private Stopwatch sw;

        /// <summary>
        /// Re-reads the UPDATE_SERVER environment variable on every access and falls back to the
        /// built-in base when it is unset; the two URLs below append fixed paths to it.
        /// </summary>
        private static string SERVER_URL => Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "https://elvitix.example";
        private static string ZIP_URL => SERVER_URL + "/latest.zip";
        private static string LATEST_TXT_URL => SERVER_URL + "/version/latest.txt";

        public Form1()
        {
            this.Text = "ElviTix Updater";
            this.Width = 550;
            this.Height = 170;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            lblPhase = new Label()
            {
                Left = 14,
                Top = 14,
                Width = 510,
                Height = 22,
                Font = new System.Drawing.Font("Segoe UI", 10f),
                Text = "Getting ready.."
            };

            bar = new ProgressBar()
            {
                Left = 14,
                Top = 46,
                Width = 510,
                Height = 24,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            lblEta = new Label()
            {
                Left = 14,
                Top = 78,
                Width = 510,
                Height = 20,
                Font = new System.Drawing.Font("Segoe UI", 9f),
                Text = "ETA: --"
            };

            this.Controls.Add(lblPhase);
            this.Controls.Add(bar);
            this.Controls.Add(lblEta);

            dotsTimer = new Timer();
            // With three dot states, one full animation cycle takes about a second.
            dotsTimer.Interval = 350; 
            dotsTimer.Tick += (s, e) =>
            {
                dotCount++;
                if (dotCount > 3) dotCount = 1;
                lblPhase.Text = phaseBase + new string('.', dotCount);
            };

            // Work starts only once the window is visible; WinForms resumes each await on the UI
            // thread, so the label updates in RunUpdaterAsync run there.
            this.Shown += async (s, e) => await RunUpdaterAsync();
        }

        // Phase + progress helpers
        private void SetPhase(string text)
        {
            // Restarting at one dot keeps the animation consistent after a phase change.
            phaseBase = text;
            dotCount = 1;
            lblPhase.Text = phaseBase + ".";
        }

        private void SetProgress(int pct)
        {
            // Clamping is needed because ProgressBar.Value throws outside 0..100; for example, 105
            // becomes 100.
            pct = Math.Max(0, Math.Min(100, pct));
            if (bar.Value != pct) bar.Value = pct;
        }

        private async Task RunUpdaterAsync()
        {
            try
            {
                // OR-ing adds TLS 1.2 to the enabled protocols without removing any that are
                // already set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                dotsTimer.Start();

                SetPhase("Getting ready");
                SetProgress(0);
                lblEta.Text = "ETA: --";

                string launcherRoot = Directory.GetCurrentDirectory();
                if (launcherRoot.EndsWith("bin\\Release") || launcherRoot.EndsWith("bin\\Debug"))
                    launcherRoot = Directory.GetParent(Directory.GetParent(launcherRoot).FullName).FullName;
                if (launcherRoot.EndsWith("\\updater"))
                    launcherRoot = Directory.GetParent(launcherRoot).FullName;

                string versionFile = Path.Combine(launcherRoot, "version.ini");
                if (!File.Exists(versionFile))
                {
                    dotsTimer.Stop();
                    MessageBox.Show("version.ini not found.", "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                    return;
                }

                // Only the trimmed first line counts; an empty file yields null, which the
                // whitespace check below rejects.
                string currentVersion = File.ReadLines(versionFile).FirstOrDefault()?.Trim();
                if (string.IsNullOrWhiteSpace(currentVersion))
                {
                    dotsTimer.Stop();
                    MessageBox.Show("Invalid version.ini file.", "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                    return;
                }

                string latestVersion;
                using (var wc = new WebClient())
                    latestVersion = wc.DownloadString(LATEST_TXT_URL).Trim();

                // Exact string comparison, so any difference counts as outdated, including "1.2"
                // versus "1.2.0".
                if (currentVersion.Trim() == latestVersion)
                {
                    dotsTimer.Stop();
                    MessageBox.Show(
                        "You have the latest version of ElviTix already installed",
                        "ElviTix",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                    this.Close();
                    return;
                }

                // outdated -> prompt
                dotsTimer.Stop();

                var result = MessageBox.Show(
                    "Your ElviTix Version is outdated.\nInstall required updates now?",
                    "ElviTix Update Required",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning
                );

                if (result != DialogResult.OK)
                {
                    this.Close();
                    return;
                }

                dotsTimer.Start();

                // Fixed names in the temp folder, so leftovers from an earlier run are removed
                // first; ExtractToDirectory throws if a target file already exists. Delete errors
                // are ignored.
                string tempZip = Path.Combine(Path.GetTempPath(), "elvitix_latest.zip");
                string tempExtract = Path.Combine(Path.GetTempPath(), "elvitix_latest_extract");

                // cleanup
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                if (Directory.Exists(tempExtract))
                    try { Directory.Delete(tempExtract, true); } catch { }

                // Phase A: reset
                SetPhase("Fetched Update");
                SetProgress(0);
                lblEta.Text = "ETA: --";

                // Phase B: download + extract
                SetPhase("Installing Update");

                // Progress and ETA are updated by WebClient events while this await is pending.
                await DownloadWithProgressAsync(ZIP_URL, tempZip);

                SetPhase("Extracting Update");
                SetProgress(0);
                lblEta.Text = "ETA: extracting...";

                // Extraction runs on the thread pool so the window stays responsive; the bar stays
                // at 0 meanwhile.
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(tempExtract);
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtract);
                });

                // Phase C: finalize
                SetPhase("Finalizing");

                // Overwrites existing files in launcherRoot with the extracted ones.
                await CopyExtractedToRootFlattenedAsync(tempExtract, launcherRoot);

                // Written only after every copy succeeded, so a failure earlier leaves the old
                // version recorded and the next run tries again.
                File.WriteAllText(versionFile, latestVersion + Environment.NewLine);

                // Best-effort temp cleanup; failures do not affect the result.
                try { File.Delete(tempZip); } catch { }
                try { Directory.Delete(tempExtract, true); } catch { }

                dotsTimer.Stop();
                SetProgress(100);
                lblEta.Text = "ETA: done";

                MessageBox.Show("Successfully updated! Restart the client", "ElviTix Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                // Any failure in any step, including a download error rethrown by the await, ends
                // here with the full exception text.
                dotsTimer.Stop();
                MessageBox.Show(ex.ToString(), "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
            }
        }

        private async Task DownloadWithProgressAsync(string url, string destinationPath)
        {
            // reset bar + eta
            SetProgress(0);
            lblEta.Text = "ETA: calculating...";
            lastBytes = 0;
            smoothBps = 0;
            lastSeconds = 0;

            // Bridges WebClient's event-based download to an awaitable task; the completed handler
            // sets a result, an exception or a cancellation, so the await rethrows download
            // errors.
            var tcs = new TaskCompletionSource<bool>();
            sw = Stopwatch.StartNew();

            using (var wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "ElnoNia");

                // WebClient raises these events on the context that started the download, here the
                // UI thread, so controls can be set directly.
                wc.DownloadProgressChanged += (s, e) =>
                {
                    SetProgress(e.ProgressPercentage);
                    UpdateEta(e.BytesReceived, e.TotalBytesToReceive);
                };

                wc.DownloadFileCompleted += (s, e) =>
                {
                    sw.Stop();
                    // TrySet variants complete the task at most once.
                    if (e.Error != null) tcs.TrySetException(e.Error);
                    else if (e.Cancelled) tcs.TrySetCanceled();
                    else tcs.TrySetResult(true);
                };

                wc.DownloadFileAsync(new Uri(url), destinationPath);
                // Awaiting inside the using block keeps the WebClient alive until the download
                // finishes.
                await tcs.Task;
            }

            // ensure 100 at end
            SetProgress(100);
            lblEta.Text = "ETA: done";
        }

        private void UpdateEta(long bytesReceived, long totalBytes)
        {
            // The total is -1 when the server sends no content length, so no ETA is possible.
            if (totalBytes <= 0)
            {
                lblEta.Text = "ETA: --";
                return;
            }

            // smooth bytes/sec roughly using delta since last callback
            long deltaBytes = bytesReceived - lastBytes;
            lastBytes = bytesReceived;
            double deltaSeconds = sw.Elapsed.TotalSeconds - lastSeconds;
            // Equivalent to setting lastSeconds to the current elapsed time.
            lastSeconds += deltaSeconds;

            // We'll smooth using simple exponential moving average.
            double instantBps = deltaBytes / Math.Max(0.001, deltaSeconds);

            // Exponential moving average with 15% weight on the new sample; for example, smooth
            // 1,000,000 and instant 2,000,000 give 1,150,000.
            smoothBps = (smoothBps <= 0) ? instantBps : (smoothBps * 0.85 + instantBps * 0.15);

            // Below 1 B/s the division would give an enormous ETA, so it keeps showing
            // calculating.
            if (smoothBps < 1) { lblEta.Text = "ETA: calculating..."; return; }

            double remaining = totalBytes - bytesReceived;
            double secondsLeft = remaining / smoothBps;
            if (secondsLeft < 0) secondsLeft = 0;

            lblEta.Text = $"ETA: {TimeSpan.FromSeconds(secondsLeft):mm\\:ss}  ({FormatBytes(smoothBps)}/s)";
        }

        private async Task CopyExtractedToRootFlattenedAsync(string extractedDir, string launcherRoot)
        {
            await Task.Run(() =>
            {
                // If the archive holds one top-level folder and no loose files, that folder is
                // unwrapped; for example, extract\Pkg\app.exe lands at root\app.exe.
                var topDirs = Directory.GetDirectories(extractedDir);
                var topFiles = Directory.GetFiles(extractedDir);

                string sourceRoot = extractedDir;
                if (topDirs.Length == 1 && topFiles.Length == 0)
                    sourceRoot = topDirs[0];

                // count files for percent
                var files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories);
                // At least 1, so an empty archive cannot cause division by zero in the percent
                // calculation.
                int total = Math.Max(1, files.Length);
                int done = 0;

                // create dirs first
                foreach (var dir in Directory.GetDirectories(sourceRoot, "*", SearchOption.AllDirectories))
                {
                    // Destination paths are formed by swapping the sourceRoot prefix for
                    // launcherRoot.
                    string destDir = dir.Replace(sourceRoot, launcherRoot);
                    Directory.CreateDirectory(destDir);
                }

                foreach (var srcFile in files)
                {
                    string destFile = srcFile.Replace(sourceRoot, launcherRoot);
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                    File.Copy(srcFile, destFile, true);

                    done++;
                    // Copied into a local so the posted closure shows this iteration's count
                    // rather than a later value of done; 3 of 7 gives Math.Round(42.86) = 43
                    // percent.
                    int copied = done;
                    int pct = (int)Math.Round(done * 100.0 / total);

                    // update UI thread
                    this.BeginInvoke(new Action(() =>
                    {
                        SetProgress(pct);
                        lblEta.Text = $"ETA: finalizing ({copied}/{total})";
                    }));
                }
            });
        }

        private static string FormatBytes(double bytes)
        {
            // Divides by 1024 until below 1024 or GB is reached; for example, 1,572,864 goes to
            // 1536 and then 1.5, giving "1.5 MB".
            string[] suf = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (bytes >= 1024 && i < suf.Length - 1)
            {
                bytes /= 1024;
                i++;
            }
            return $"{bytes:0.##} {suf[i]}";
        }
    }
}
