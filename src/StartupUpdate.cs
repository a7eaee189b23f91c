/*
 * Shows a fixed-size startup window that looks for a newer release, downloads it with a progress
 * bar, and then starts the downloaded executable. Run begins when the window is shown. It tries
 * each origin in order and stops at the first one that answers, all within one five-second limit,
 * then allows thirty seconds for the download. A single cancellation source is shared by the
 * timers, the proceed button and window closing, so any of them ends the work. The two public
 * flags record how the window ended.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenbeRo
{
    internal class StartupUpdate : GlassForm
    {
        readonly Label message = new Label();
        readonly GlassProgress progress = new GlassProgress();
        readonly GlassButton proceed = new GlassButton();
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// finished marks a close made by Run itself; proceedRequested marks a close that came from
        /// the proceed button.
        /// </summary>
        bool finished, proceedRequested;
        public bool Relaunching, ExitRequested;
        readonly string[] origins;

        public StartupUpdate() : this(new[]
        {
            "https://updates-primary.example",
            "https://updates-mirror.example"
        })
        {
        }

        internal StartupUpdate(string[] addresses)
        {
            origins = addresses;
            Text = "به‌روزرسانی آسان دانلود";
            ClientSize = new Size(470, 250);
            MinimumSize = MaximumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 20), ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            var title = new Label { Text = "همیشه نسخهٔ تازه", Font = Brand.Font(18, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            layout.Controls.Add(title, 0, 0);
            message.Text = "در حال بررسی نسخهٔ جدید…"; message.Font = Brand.Font(11, FontStyle.Regular); message.Dock = DockStyle.Fill; message.TextAlign = ContentAlignment.MiddleCenter; message.BackColor = Color.Transparent;
            layout.Controls.Add(message, 0, 1);
            progress.Dock = DockStyle.Fill; progress.Maximum = 1000;
            layout.Controls.Add(progress, 0, 2);
            proceed.Text = "ورود به برنامه"; proceed.Font = Brand.Font(11, FontStyle.Regular); proceed.Dock = DockStyle.Right; proceed.Width = 140;
            layout.Controls.Add(proceed, 0, 3);
            proceed.Click += delegate { proceedRequested = true; cancellation.Cancel(); Close(); };
            Shown += async delegate { await Run(); };
            // Closing before Run finishes cancels the work, and ExitRequested is true only when
            // the close did not come from the proceed button, for example from the window's close
            // box.
            FormClosing += delegate { if (!finished) { ExitRequested = !proceedRequested; cancellation.Cancel(); } };
        }

        async Task Run()
        {
            string download = null;
            try
            {
                var client = new UpdateClient();
                ReleaseManifest release = null;
                Uri selected = null;
                // This timer covers all origin checks together, and the later CancelAfter call
                // replaces it.
                cancellation.CancelAfter(5000);
                foreach (var address in origins)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    try
                    {
                        var origin = new Uri(address);
                        release = await Task.Run(() => client.Check(origin, cancellation.Token));
                        selected = origin;
                        break;
                    }
                    catch
                    {
                        // An unavailable origin is skipped unless the check was cancelled.
                        if (cancellation.IsCancellationRequested) throw;
                    }
                }
                // When no origin answered, Run returns here and the finally block closes the
                // window so startup continues.
                if (release == null) return;
                // The user may have closed the window during the await.
                if (IsDisposed) return;
                message.Text = "نسخهٔ " + release.version + " در حال دریافت است…";
                // Restarts the timer, giving the download thirty seconds from this point.
                cancellation.CancelAfter(30000);
                // Progress is created here on the UI thread and posts each report back to it, so
                // the bar is only touched on that thread.
                var report = new Progress<int>(delegate(int value) { if (!IsDisposed) progress.Value = Math.Max(0, Math.Min(1000, value)); });
                download = await Task.Run(() => client.Download(selected, release, ReleaseInfo.CachePath, cancellation.Token,
                    delegate(long downloaded, long total)
                    {
                        ((IProgress<int>)report).Report((int)Math.Min(1000L, downloaded * 1000L / release.exeSize));
                    }));
                cancellation.Token.ThrowIfCancellationRequested();
                if (IsDisposed) return;
                message.Text = "در حال نصب نسخهٔ تازه…";
                proceed.Enabled = false;
                // The read handle, shared only for reading, stays open while the process starts,
                // so no one else can open the file for writing in the meantime.
                using (var handle = File.Open(download, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Passes this process's id and the release fields as arguments, with each
                    // string quoted by Quote.
                    var process = new ProcessStartInfo(download, "--apply-update " + Process.GetCurrentProcess().Id + " " + Quote(release.version) + " " + Quote(release.sha256) + " " + release.exeSize + " " + Quote(release.signature) + " " + Quote(release.updateUrl))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    Process.Start(process);
                    Relaunching = true;
                }
            }
            catch
            {
                // Update failures never block startup.
            }
            finally
            {
                // The downloaded file is removed unless it has been launched.
                if (!Relaunching && download != null) { try { File.Delete(download); } catch { } }
                // Setting finished before Close keeps FormClosing from treating this close as a
                // request to exit.
                if (!IsDisposed) { finished = true; Close(); }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes using Windows command-line escaping, so backslashes and
        /// quotes reach the new process unchanged; null becomes an empty quoted string.
        /// </summary>
        static string Quote(object value)
        {
            var text = Convert.ToString(value) ?? "";
            // Backslashes before a quote are doubled and the quote is escaped: a\"b becomes
            // a\\\"b.
            text = Regex.Replace(text, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled so the closing quote is not escaped: dir\ becomes
            // "dir\\".
            text = Regex.Replace(text, "(\\\\+)$", "$1$1");
            return "\"" + text + "\"";
        }
    }
}
