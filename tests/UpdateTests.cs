using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace FenbeRo
{
    public class UpdateTests
    {
        static readonly byte[] Release = new byte[] { 77, 90 }.Concat(Enumerable.Repeat((byte)1, 4094)).ToArray();

        static ReleaseManifest Signed(RSACryptoServiceProvider key, byte[] exe)
        {
            var release = new ReleaseManifest { available = true, version = "9.0.0", sha256 = UpdateClient.Hash(exe), exeSize = exe.Length, updateUrl = "/downloads/AsanDownload-Update.exe" };
            release.signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(release.Payload), "SHA256"));
            return release;
        }

        [Fact]
        public void StartupUpdateWithNothingOfferedClosesByItself()
        {
            WindowTests.OnUi(() =>
            {
                var update = new StartupUpdate();
                Application.Run(update);
                Assert.False(update.Relaunching || update.ExitRequested);
            });
        }

        [Fact]
        public void RefusesAManifestWhoseSignatureDoesNotMatchItsFields()
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                var client = new UpdateClient(key.ToXmlString(false)); var release = Signed(key, Release);
                Assert.True(client.Verify(release));
                release.version = "9.0.1";
                Assert.False(client.Verify(release));
            }
        }

        [Fact]
        public void DownloadRefusesBytesWhoseHashDiffersFromTheManifest()
        {
            string cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var key = new RSACryptoServiceProvider(2048))
            using (var server = new Server(Release))
            {
                var client = new UpdateClient(key.ToXmlString(false)); var origin = new Uri(server.Address);
                Assert.Equal(Release, File.ReadAllBytes(client.Download(origin, Signed(key, Release), cache, CancellationToken.None, null)));
                server.Body = Release.Reverse().ToArray();
                Assert.Throws<InvalidDataException>(() => client.Download(origin, Signed(key, Release), cache, CancellationToken.None, null));
                Assert.Single(Directory.GetFiles(cache));
            }
        }

        [Fact]
        public void ShowsTheAdFromTheAdServer()
        {
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeRo", "ad.json");
            if (File.Exists(cache)) File.Delete(cache);
            WindowTests.Run(() => new Form { ClientSize = new Size(900, 160), Controls = { new AdPlacement(true) } }, async form =>
            {
                var ad = form.Controls[0];
                for (int i = 0; i < 100 && !File.Exists(cache); i++) await Task.Delay(100);
                Assert.Equal("تبلیغات  •  تبلیغ نمونهٔ سرور جایگزین", WindowTests.Field<Label>(ad, "heading").Text);
                Assert.True(WindowTests.Field<GlassButton>(ad, "action").Visible);
                Assert.Equal(320, WindowTests.Field<PictureBox>(ad, "picture").Image.Width);
            });
        }
    }
}
