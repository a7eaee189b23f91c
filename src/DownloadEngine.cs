/*
 * Downloads a URL into a target file over one or more parallel HTTP range requests, keeping
 * progress in a sibling ".mehrparts" folder so a paused or failed run can resume. Run starts
 * Download on a long-running task. Download probes the server to learn the size and whether ranges
 * work, loads or rebuilds the saved split, and starts Fetch for each unfinished range. Fetch and
 * Copy append to per-range part files while adding to Received. Once the sizes match, the parts
 * are joined in order and the folder is removed. Pause cancels the shared token, which aborts open
 * requests.
 */
namespace FenbeRo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal class DownloadState {
    public string Url;
    public long Size;
    /// <summary>
    /// Each entry is {start, inclusive end}; an end of -1 marks a single non-ranged stream whose
    /// length may be unknown.
    /// </summary>
    public List<long[]> Ranges = new List<long[]>();
}

internal class DownloadEngine {
    /// <summary>
    /// Several fetch tasks add to this at once through Interlocked.Add; it starts from the bytes
    /// already on disk, so it is a running total.
    /// </summary>
    public long Received;
    public bool Running;
    public string Error, Status = "";
    public DownloadState State;
    private CancellationTokenSource cancellation = new CancellationTokenSource();

    public static HttpWebRequest Request(string url) {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "AsanDownload/" + ReleaseInfo.Version; request.ServicePoint.ConnectionLimit = 16;
        return request;
    }
    public static string FileName(string url) {
        string name = Uri.UnescapeDataString(new Uri(url).AbsolutePath.Split('/').Last());
        foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        return name.Trim().Length == 0 ? "download" : name;
    }
    /// <summary>
    /// Resets the public fields and waits for Download. A failure after Pause is reported as paused
    /// rather than as an error, and Running is cleared in every case.
    /// </summary>
    public async Task Run(string url, string target, int connections) {
        Running = true; Error = null; State = null; Received = 0; Status = "در حال اتصال…";
        // Each run gets a new source because a cancelled one cannot be reused; Pause acts on
        // whichever run is current.
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        try {
            await Task.Factory.StartNew(() => Download(url, target, connections, token), TaskCreationOptions.LongRunning);
            Status = "دانلود کامل شد.";
        } catch (Exception failure) {
            if (token.IsCancellationRequested) Status = "دانلود متوقف شد؛ برای ادامه «شروع / ادامه» را بزنید.";
            else { Error = Describe(failure); Status = "دانلود ناموفق بود: " + Error; }
        } finally { Running = false; }
    }
    public void Pause() { cancellation.Cancel(); }
    private void Download(string url, string target, int connections, CancellationToken token) {
        string folder = target + ".mehrparts", file = Path.Combine(folder, "state.json");
        // Asking for bytes 0-0 means a range-capable server answers 206 with a Content-Range such
        // as "bytes 0-0/5000", whose part after the slash gives the total size, here 5000.
        var probe = Request(url); probe.AddRange(0L, 0L);
        using (token.Register(probe.Abort))
        using (var response = (HttpWebResponse)probe.GetResponse()) {
            string range = response.Headers[HttpResponseHeader.ContentRange]; long size = -1;
            bool ranged = response.StatusCode == HttpStatusCode.PartialContent && range != null && long.TryParse(range.Substring(range.IndexOf('/') + 1), out size);
            // Without range support the whole body arrives in this response, and ContentLength may
            // be -1 when the size is unknown.
            if (!ranged) size = response.ContentLength;
            // Saved state is reused only for ranged downloads, and only if the URL and size still
            // match; otherwise the folder is wiped and the split is rebuilt.
            DownloadState state = ranged && File.Exists(file) ? new JavaScriptSerializer().Deserialize<DownloadState>(File.ReadAllText(file)) : null;
            if (state == null || state.Url != url || state.Size != size) {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
                state = new DownloadState { Url = url, Size = size };
                // There are never more ranges than bytes, and always at least one. For example,
                // size 10 with 3 connections gives the ranges 0-2, 3-5 and 6-9.
                int count = ranged ? (int)Math.Max(1, Math.Min(connections, size)) : 1;
                for (int i = 0; i < count; i++) state.Ranges.Add(new[] { size * i / count, ranged ? size * (i + 1) / count - 1 : -1 });
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(state));
            }
            var parts = state.Ranges.Select((r, i) => Path.Combine(folder, "part" + i)).ToArray();
            Received = parts.Sum(Length); State = state;
            // A range is pending while its part file holds at most end - start bytes, fewer than
            // its length of end - start + 1. Unranged parts, whose end is -1, are always pending.
            var pending = Enumerable.Range(0, parts.Length).Where(i => state.Ranges[i][1] < 0 || Length(parts[i]) <= state.Ranges[i][1] - state.Ranges[i][0]).ToArray();
            Status = "در حال دریافت با " + pending.Length + " اتصال…";
            // In the unranged case the probe's body is the data itself; otherwise the probe is
            // closed before the parallel requests start.
            if (!ranged) Copy(response, parts[0], token);
            else { response.Close(); Task.WaitAll(pending.Select(i => Task.Factory.StartNew(() => Fetch(url, state.Ranges[i], parts[i], token), TaskCreationOptions.LongRunning)).ToArray()); }
            // The total is checked only when the size is known; a stream of unknown size is
            // accepted as it is.
            if (size >= 0 && parts.Sum(Length) != size) throw new IOException("حجم دریافت‌شده با حجم فایل یکی نیست.");
            Status = "در حال یکپارچه‌سازی بخش‌ها…";
            // Concatenating the parts in range order restores the original byte order.
            using (var output = File.Create(target)) foreach (var part in parts) using (var input = File.OpenRead(part)) input.CopyTo(output);
            Directory.Delete(folder, true);
        }
    }
    private void Fetch(string url, long[] range, string part, CancellationToken token) {
        // Each range resumes just after the bytes its part file already holds.
        var request = Request(url); request.AddRange(range[0] + Length(part), range[1]);
        using (token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse()) {
            // A 200 reply would carry the whole file and corrupt the part, so any status other
            // than 206 fails.
            if (response.StatusCode != HttpStatusCode.PartialContent) throw new IOException("سرور بخش خواسته‌شده را نفرستاد.");
            Copy(response, part, token);
        }
    }
    private void Copy(HttpWebResponse response, string part, CancellationToken token) {
        using (var input = response.GetResponseStream())
        using (var output = new FileStream(part, FileMode.Append, FileAccess.Write)) {
            var buffer = new byte[65536]; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                // Cancellation is checked between buffers, and the Abort registered by the caller
                // ends a request that is still waiting.
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read); Interlocked.Add(ref Received, read);
            }
        }
    }
    private static long Length(string path) { return File.Exists(path) ? new FileInfo(path).Length : 0; }
    private static string Describe(Exception failure) {
        // Failures from parallel fetches arrive wrapped, possibly nested, in AggregateException;
        // only the first inner exception is described.
        if (failure is AggregateException) failure = ((AggregateException)failure).Flatten().InnerExceptions[0];
        // HTTP errors show their status code and description; other errors show their message.
        var response = (failure as WebException)?.Response as HttpWebResponse;
        return response != null ? "پاسخ سرور: " + (int)response.StatusCode + " " + response.StatusDescription : failure.Message;
    }
}
