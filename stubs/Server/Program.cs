// Stand-in for the update server (updates-primary.example, updates-mirror.example) and the ad server (downloader.example, legacy-downloader.example).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile("../.cert/server.crt", "../.cert/server.key"))));
var app = builder.Build();

byte[]? exe = args.Length == 2 ? File.ReadAllBytes(args[0]) : null;
object release = new { available = false };
if (exe != null)
{
    string version = args[1], sha256 = Convert.ToHexStringLower(SHA256.HashData(exe)), updateUrl = "/downloads/AsanDownload-Update.exe";
    using var rsa = RSA.Create();
    rsa.FromXmlString(File.ReadAllText("../UpdatePrivateKey.xml"));
    var signature = rsa.SignData(Encoding.UTF8.GetBytes(version + "\n" + sha256 + "\n" + exe.Length + "\n" + updateUrl), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    release = new { version, updateUrl, sha256, exeSize = exe.Length, size = exe.Length, available = true, signature = Convert.ToBase64String(signature) };
}

app.MapGet("/api/public/ad", () => Results.File(Path.GetFullPath("ad.json"), "application/json"));
app.MapGet("/media/{name}", (string name) => File.Exists(Path.Combine("media", name)) ? Results.File(Path.GetFullPath(Path.Combine("media", name)), "image/png") : Results.NotFound());
app.MapGet("/api/public/release", () => Results.Json(release));
app.MapGet("/downloads/AsanDownload-Update.exe", () => exe == null ? Results.NotFound() : Results.Bytes(exe, "application/octet-stream"));
app.Run();
