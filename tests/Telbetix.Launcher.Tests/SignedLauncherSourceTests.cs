using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace Telbetix.Launcher.Tests;

public sealed class SignedLauncherSourceTests : IDisposable
{
    private static readonly Uri Feed = new("https://patch.test/launcher/");
    private readonly RSA _key = RSA.Create(2048);
    private readonly MemoryFeed _server = new();
    private readonly string _packages = Directory.CreateTempSubdirectory("telbetix-packages-").FullName;

    public void Dispose() => Directory.Delete(_packages, recursive: true);

    [Fact]
    public async Task UpdateManagerFindsAndDownloadsANewerSignedLauncher()
    {
        var package = Encoding.UTF8.GetBytes("launcher 1.1.0");
        Publish(package, _key);

        var updates = NewUpdateManager();
        var update = await updates.CheckForUpdatesAsync();
        Assert.Equal("1.1.0", update!.TargetFullRelease.Version.ToString());
        await updates.DownloadUpdatesAsync(update);

        Assert.Equal(package, File.ReadAllBytes(Path.Combine(_packages, "ChroniclesOfTelbetix-1.1.0-full.nupkg")));
    }

    [Fact]
    public async Task UpdateManagerRefusesAFeedWhoseSignatureDoesNotVerify()
    {
        Publish(Encoding.UTF8.GetBytes("launcher 1.1.0"), RSA.Create(2048));

        await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdateManager().CheckForUpdatesAsync());
    }

    private UpdateManager NewUpdateManager() => new(
        new SignedLauncherSource(Feed, _key.ExportSubjectPublicKeyInfoPem(), new HttpClient(_server)),
        new UpdateOptions { ExplicitChannel = "win" },
        new TestVelopackLocator("ChroniclesOfTelbetix", "1.0.0", _packages));

    private void Publish(byte[] package, RSA signer)
    {
        const string fileName = "ChroniclesOfTelbetix-1.1.0-full.nupkg";
        _server.Files[Feed + fileName] = package;
        var feed = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Assets = new[]
            {
                new
                {
                    PackageId = "ChroniclesOfTelbetix", Version = "1.1.0", Type = "Full", FileName = fileName, Size = package.Length,
                    SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = Convert.ToHexString(SHA256.HashData(package)),
                },
            },
        });
        _server.Files[Feed + "releases.win.json"] = feed;
        _server.Files[Feed + "releases.win.json.sig"] = Encoding.UTF8.GetBytes(
            Convert.ToBase64String(signer.SignData(feed, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }
}
