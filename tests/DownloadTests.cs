using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenbeRo
{
    public class DownloadTests
    {
        static readonly byte[] Data = Enumerable.Range(0, 3 << 20).Select(i => (byte)(i * 7 + i / 4096)).ToArray();
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public async Task DownloadsOverEightConnectionsAndRenamesTheNext()
        {
            using (var server = new Server(Data))
            {
                var saved = new Saved { Folder = folder }; var engine = new DownloadEngine(); string url = server.Address + "files/data%20set.bin";
                string target = saved.TargetFor(url);
                await engine.Run(url, target, 8);
                Assert.Null(engine.Error);
                Assert.Equal(Data, File.ReadAllBytes(target));
                Assert.Equal(9, server.Requests);
                Assert.False(Directory.Exists(target + ".mehrparts"));
                saved.Complete(target);
                Assert.Equal(Data.Length, saved.History.Single().Size);
                Assert.Equal(Path.Combine(folder, "data set (1).bin"), saved.TargetFor(url));
            }
        }

        [Fact]
        public async Task ResumesAfterPauseAndRestartWithoutFetchingFinishedRanges()
        {
            using (var server = new Server(Data) { Delay = 20 })
            {
                string url = server.Address + "data.bin", session = Path.Combine(folder, "session.json");
                var saved = new Saved { Folder = folder, Url = url }; saved.Target = saved.TargetFor(url); saved.Save(session);
                var engine = new DownloadEngine();
                var run = engine.Run(url, saved.Target, 4);
                while (Interlocked.Read(ref engine.Received) < Data.Length / 2) await Task.Delay(20);
                engine.Pause(); await run;
                Assert.Null(engine.Error);
                Assert.False(File.Exists(saved.Target));
                long kept = Directory.GetFiles(saved.Target + ".mehrparts", "part*").Sum(p => new FileInfo(p).Length);
                Assert.InRange(kept, Data.Length / 2, Data.Length - 1);

                var restarted = Saved.Load(session); string target = restarted.TargetFor(url);
                Assert.Equal(saved.Target, target);
                server.Delay = 0; long before;
                do { before = Interlocked.Read(ref server.Sent); await Task.Delay(100); } while (before != Interlocked.Read(ref server.Sent));
                var again = new DownloadEngine();
                await again.Run(url, target, 8);
                Assert.Null(again.Error);
                Assert.Equal(Data, File.ReadAllBytes(target));
                Assert.Equal(Data.Length - kept + 1, server.Sent - before);
            }
        }

        [Fact]
        public async Task ReadsAServerThatIgnoresRangesOverOneConnection()
        {
            using (var server = new Server(Data) { IgnoreRanges = true })
            {
                var engine = new DownloadEngine(); string target = Path.Combine(folder, "plain.bin");
                await engine.Run(server.Address + "plain.bin", target, 8);
                Assert.Null(engine.Error);
                Assert.Equal(1, server.Requests);
                Assert.Equal(Data, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public async Task AMissingFileEndsInAnErrorAndNoTarget()
        {
            using (var server = new Server(Data))
            {
                var engine = new DownloadEngine(); string target = Path.Combine(folder, "missing.bin");
                await engine.Run(server.Address + "missing.bin", target, 8);
                Assert.Contains("404", engine.Error);
                Assert.False(File.Exists(target) || Directory.Exists(target + ".mehrparts"));
            }
        }
    }
}
