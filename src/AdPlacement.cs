/*
 * Shows one advertisement in a three-column panel: picture, heading and description, and an action
 * button. When online, it starts from a cached JSON copy and refreshes from the server every five
 * minutes. UpdateAd downloads and validates the JSON on a worker thread and may fetch a matching
 * image. It then applies the result on the UI thread and rewrites the cache. Get retries a failed
 * primary-origin request against the legacy origin. The loading and disposed flags stop refreshes
 * from overlapping and stop results being used after disposal.
 */
namespace FenbeRo;

using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class AdPlacement : GlassPanel {
    public const string Origin = "https://downloader.example";
    public const string LegacyOrigin = "https://legacy-downloader.example";
    private readonly Label heading = new Label();
    private readonly Label description = new Label();
    private readonly PictureBox picture = new PictureBox();
    private readonly GlassButton action = new GlassButton();
    private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer();
    /// <summary>
    /// loading stops a second UpdateAd while one is still awaiting. disposed makes an in-flight
    /// UpdateAd throw away its result.
    /// </summary>
    private bool loading, disposed;
    /// <summary>
    /// The default instance has active false and null strings, so Apply hides every child control
    /// until a cached or downloaded ad arrives.
    /// </summary>
    private Advertisement ad = new Advertisement();
    private readonly string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeRo", "ad.json");

    public AdPlacement(bool online) {
        Padding = new Padding(12); Radius = 18; Dock = DockStyle.Fill;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
        Controls.Add(table);
        picture.Dock = DockStyle.Fill; picture.SizeMode = PictureBoxSizeMode.Zoom; picture.BackColor = Color.White; picture.Image = Embedded("Cylania.png"); table.Controls.Add(picture, 0, 0);
        var text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        text.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); text.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        heading.Dock = description.Dock = DockStyle.Fill; heading.BackColor = description.BackColor = Color.Transparent; heading.Font = Brand.Font(10, FontStyle.Bold); description.Font = Brand.Font(9, FontStyle.Regular); heading.AutoEllipsis = description.AutoEllipsis = true; heading.Margin = description.Margin = Padding.Empty; text.Controls.Add(heading, 0, 0); text.Controls.Add(description, 0, 1); table.Controls.Add(text, 1, 0);
        action.Dock = DockStyle.Fill; action.Font = Brand.Font(10, FontStyle.Regular); table.Controls.Add(action, 2, 0);
        // The link opens only if it parses as an absolute http or https URI. Any other value does
        // nothing, and a launch failure shows its message in a box.
        action.Click += (s, e) => { Uri target; if (Uri.TryCreate(ad.link, UriKind.Absolute, out target) && (target.Scheme == "https" || target.Scheme == "http")) { try { Process.Start(target.AbsoluteUri); } catch (Exception x) { MessageBox.Show(x.Message, "آسان دانلود"); } } };
        // A missing or unreadable cache file leaves the hidden default ad in place.
        if (online && File.Exists(cache)) try { ad = new JavaScriptSerializer().Deserialize<Advertisement>(File.ReadAllText(cache)); } catch { }
        Apply();
        // 300000 ms is five minutes.
        refresh.Interval = 300000; refresh.Tick += async (s, e) => await UpdateAd();
        // An offline panel never starts the timer or fetches. The first fetch waits for
        // HandleCreated so it runs once the control is on screen.
        if (online) { refresh.Start(); HandleCreated += async (s, e) => await UpdateAd(); }
    }
    /// <summary>
    /// The image is copied into a new Bitmap so it stays usable after the resource stream and the
    /// decoded image are disposed.
    /// </summary>
    public static Image Embedded(string name) { using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (var image = Image.FromStream(stream)) return new Bitmap(image); }
    private void Apply() {
        heading.Text = "تبلیغات  •  " + ad.title; description.Text = ad.description; action.Text = ad.ctaText;
        // Every direct child follows active, so an inactive ad leaves only the empty rounded
        // panel.
        foreach (Control control in Controls) control.Visible = ad.active;
    }
    /// <summary>
    /// Any failure on a URL under Origin is retried once with the same path on LegacyOrigin. For
    /// example, Origin + "/api/public/ad" becomes LegacyOrigin + "/api/public/ad". Any other URL
    /// rethrows the original exception.
    /// </summary>
    private static byte[] Get(string url, int maximum) { try { return GetRaw(url, maximum); } catch { if (url.StartsWith(Origin + "/", StringComparison.Ordinal)) return GetRaw(LegacyOrigin + url.Substring(Origin.Length), maximum); throw; } }
    private static byte[] GetRaw(string url, int maximum) {
        var request = DownloadEngine.Request(url); request.Timeout = request.ReadWriteTimeout = 8000;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
            using (var output = new MemoryStream()) {
                // ContentLength is -1 when the server sends no length, so the loop below still
                // caps the bytes actually read.
                if (response.ContentLength > maximum) throw new IOException("Ad too large");
                var buffer = new byte[16384]; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    // With maximum 32768, a second full 16384-byte read reaches exactly 32768 and
                    // passes. Any further byte throws.
                    if (output.Length + read > maximum) throw new IOException("Ad too large");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
    }
    private async Task UpdateAd() {
        // The timer tick and HandleCreated both run on the UI thread, so these flag checks need no
        // lock.
        if (loading || disposed) return; loading = true;
        try {
            var result = await Task.Run(() => {
                var value = new JavaScriptSerializer().Deserialize<Advertisement>(Encoding.UTF8.GetString(Get(Origin + "/api/public/ad", 32768)));
                // Rejecting null fields means Apply always receives strings. The caps are 100, 240
                // and 40 characters.
                if (value == null || value.title == null || value.title.Length > 100 || value.description == null || value.description.Length > 240 || value.ctaText == null || value.ctaText.Length > 40) throw new IOException("Invalid advertisement");
                Uri target;
                if (!Uri.TryCreate(value.link, UriKind.Absolute, out target) || (target.Scheme != "https" && target.Scheme != "http")) throw new IOException("Invalid link");
                // Only the built-in asset path or "/media/" plus 32 lowercase hex characters with
                // a png, jpg or webp extension is accepted. A null imageUrl is tested as "" and
                // fails.
                if (value.imageUrl != "/assets/cylania.png" && !Regex.IsMatch(value.imageUrl ?? "", "^/media/[a-f0-9]{32}\\.(png|jpg|webp)$")) throw new IOException("Invalid image path");
                return value;
            });
            Image image = null;
            // An inactive ad or the built-in asset path skips the download and keeps image null.
            // Image failures are swallowed so the text still updates.
            if (result.active && result.imageUrl != "/assets/cylania.png") try {
                // 4194304 bytes is 4 MiB.
                var bytes = await Task.Run(() => Get(Origin + result.imageUrl, 4194304));
                using (var stream = new MemoryStream(bytes)) using (var loaded = Image.FromStream(stream))
                    { if (loaded.Width > 6000 || loaded.Height > 6000) throw new IOException("Invalid image size"); image = new Bitmap(loaded); }
            } catch { }
            // Disposal may have happened during the awaits. The fresh image is released and
            // nothing is applied.
            if (disposed) { if (image != null) image.Dispose(); return; }
            // The old image is disposed only after the PictureBox points at its replacement.
            ad = result; Apply(); var previous = picture.Image; picture.Image = image ?? Embedded("Cylania.png"); if (previous != null) previous.Dispose();
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            // Only a validated ad reaches the cache, which the constructor reads back on the next
            // start.
            File.WriteAllText(cache, new JavaScriptSerializer().Serialize(ad));
        } catch { } finally { loading = false; }
    }
    protected override void Dispose(bool disposing) { disposed = true; if (disposing) { refresh.Stop(); refresh.Dispose(); if (picture.Image != null) picture.Image.Dispose(); } base.Dispose(disposing); }
}
