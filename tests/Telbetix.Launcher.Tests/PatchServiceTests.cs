using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telbetix.Launcher.Core;
using Xunit;

namespace Telbetix.Launcher.Tests;

public sealed class PatchServiceTests : IDisposable
{
    private static readonly Uri Feed = new("https://patch.test/game/");
    private readonly RSA _key = RSA.Create(2048);
    private readonly MemoryFeed _server = new();
    private readonly string _root = Directory.CreateTempSubdirectory("telbetix-").FullName;
    private bool _gameRunning;
    private readonly PatchService _patches;

    public PatchServiceTests() =>
        _patches = new PatchService(new HttpClient(_server), _key.ExportSubjectPublicKeyInfoPem(), () => _gameRunning);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task InstallsASignedReleaseIntoAnEmptyFolder()
    {
        var release = await PublishAsync("r1", ("client/cuo.exe", "client"), ("assets/map0.mul", "map"));
        Assert.Equal(2, (await _patches.InspectAsync(_root, release)).ChangedFiles);

        await _patches.InstallAsync(_root, release, Feed);

        Assert.Equal("map", File.ReadAllText(Path.Combine(_root, "assets/map0.mul")));
        Assert.True(_patches.CanPlay(_root));
        Assert.Equal("r1", _patches.LoadInstalled(_root)!.ReleaseId);
        var again = await _patches.InspectAsync(_root, release);
        Assert.True(again.IsCurrent);
        Assert.Equal(0, again.HashedFiles);
    }

    [Fact]
    public async Task UpdateDownloadsOnlyTheChangedFileAndDeletesTheDroppedOne()
    {
        await InstallAsync("r1", ("a.mul", "same"), ("b.mul", "old"), ("c.mul", "dropped"));
        var next = await PublishAsync("r2", ("a.mul", "same"), ("b.mul", "newer"));
        _server.Requests.Clear();

        await _patches.InstallAsync(_root, next, Feed);

        Assert.Equal(["https://patch.test/game/files/b.mul"], _server.Requests);
        Assert.Equal("newer", File.ReadAllText(Path.Combine(_root, "b.mul")));
        Assert.False(File.Exists(Path.Combine(_root, "c.mul")));
        Assert.Equal("r2", _patches.LoadInstalled(_root)!.ReleaseId);
    }

    [Fact]
    public async Task ResumesAnInterruptedDownloadWithARangeRequest()
    {
        var release = await PublishAsync("r1", ("a.mul", "0123456789"));
        var staging = Directory.CreateDirectory(Path.Combine(_root, ".telbetix/staging")).FullName;
        File.WriteAllText(Path.Combine(staging, release.Files[0].Sha256.ToLowerInvariant() + ".part"), "01234");

        await _patches.InstallAsync(_root, release, Feed);

        Assert.Equal(["https://patch.test/game/files/a.mul bytes=5-"], _server.Requests.Skip(1));
        Assert.Equal("0123456789", File.ReadAllText(Path.Combine(_root, "a.mul")));
    }

    [Fact]
    public async Task RefusesReleasesThatAreTamperedForAnotherChannelOrNotHttps()
    {
        var release = await PublishAsync("r1", ("a.mul", "a"));
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(_server.Files[Feed + "release.json"])!;
        var manifest = Encoding.UTF8.GetString(Convert.FromBase64String(envelope["manifest"])).Replace("r1", "r9");
        envelope["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest));
        _server.Files[Feed + "release.json"] = JsonSerializer.SerializeToUtf8Bytes(envelope);
        await Assert.ThrowsAsync<InvalidDataException>(() => _patches.GetReleaseAsync(new Uri(Feed, "release.json"), "test"));

        await PublishAsync("r2", "live", ("a.mul", "a"));
        await Assert.ThrowsAsync<InvalidDataException>(() => _patches.GetReleaseAsync(new Uri(Feed, "release.json"), "test"));

        await Assert.ThrowsAsync<InvalidDataException>(() => _patches.GetReleaseAsync(new Uri("http://patch.test/game/release.json"), "live"));
        await Assert.ThrowsAsync<InvalidDataException>(() => _patches.InstallAsync(_root, release, new Uri("http://patch.test/game/")));
    }

    [Theory]
    [InlineData("../outside.mul", "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", 0)]
    [InlineData("/etc/outside.mul", "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", 0)]
    [InlineData("a.mul", "not-a-sha256", 0)]
    [InlineData("a.mul", "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", -1)]
    public void RefusesASignedManifestWithAnUnsafeFileEntry(string path, string sha256, long size)
    {
        var envelope = Sign(new ReleaseManifest { Files = [new ReleaseFile { Path = path, Sha256 = sha256, Size = size, Url = "files/a" }] });
        Assert.Throws<InvalidDataException>(() => ManifestSigning.VerifyEnvelope(envelope, _key.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public async Task RefusesABadDownloadAnUnmanagedFileALinkAndARunningGame()
    {
        var release = await PublishAsync("r1", ("client/cuo.exe", "client"));
        _server.Files[Feed + "files/client/cuo.exe"] = "CLIENT"u8.ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => _patches.InstallAsync(_root, release, Feed));
        Assert.False(File.Exists(Path.Combine(_root, "client/cuo.exe")));
        Assert.Null(_patches.LoadInstalled(_root));

        release = await PublishAsync("r1", ("client/cuo.exe", "client"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "client")).FullName, "cuo.exe"), "mine");
        await Assert.ThrowsAsync<IOException>(() => _patches.InstallAsync(_root, release, Feed));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_root, "client/cuo.exe")));

        Directory.Delete(Path.Combine(_root, "client"), recursive: true);
        _gameRunning = true;
        await Assert.ThrowsAsync<IOException>(() => _patches.InstallAsync(_root, release, Feed));

        _gameRunning = false;
        var outside = Directory.CreateTempSubdirectory("telbetix-outside-").FullName;
        Directory.CreateSymbolicLink(Path.Combine(_root, "client"), outside);
        await Assert.ThrowsAsync<IOException>(() => _patches.InstallAsync(_root, release, Feed));
        Assert.Empty(Directory.GetFiles(outside));
        Directory.Delete(outside);
    }

    [Fact]
    public async Task FinishesAnUpdateStoppedWhileApplying()
    {
        await InstallAsync("r1", ("a.mul", "a1"), ("b.mul", "b1"));
        var next = await PublishAsync("r2", ("a.mul", "a2"), ("b.mul", "b2"));
        var startsGame = new StartsGameWhileApplying(() => _gameRunning = true);
        await Assert.ThrowsAsync<IOException>(() => _patches.InstallAsync(_root, next, Feed, startsGame));

        Assert.Null(_patches.LoadInstalled(_root));
        Assert.True((await _patches.InspectAsync(_root, next)).NeedsRecovery);
        _gameRunning = false;
        await _patches.InstallAsync(_root, next, Feed);

        Assert.Equal("r2", _patches.LoadInstalled(_root)!.ReleaseId);
        Assert.Equal("b2", File.ReadAllText(Path.Combine(_root, "b.mul")));
        Assert.True((await _patches.InspectAsync(_root, next)).IsCurrent);
    }

    [Fact]
    public async Task RepairFindsAFileChangedInPlaceThatTheCacheTrusts()
    {
        var release = await InstallAsync("r1", ("a.mul", "intact"));
        var path = Path.Combine(_root, "a.mul");
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "broken");
        File.SetLastWriteTimeUtc(path, written);

        Assert.True((await _patches.InspectAsync(_root, release)).IsCurrent);
        var repair = await _patches.InspectAsync(_root, release, repair: true);
        Assert.Equal((1, false), (repair.ChangedFiles, repair.IsCurrent));
        await _patches.InstallAsync(_root, release, Feed);

        Assert.Equal("intact", File.ReadAllText(path));
    }

    private async Task<ReleaseManifest> InstallAsync(string id, params (string Path, string Contents)[] files)
    {
        var release = await PublishAsync(id, files);
        await _patches.InstallAsync(_root, release, Feed);
        return release;
    }

    private Task<ReleaseManifest> PublishAsync(string id, params (string Path, string Contents)[] files) => PublishAsync(id, "test", files);

    private Task<ReleaseManifest> PublishAsync(string id, string channel, params (string Path, string Contents)[] files)
    {
        var entries = new List<ReleaseFile>();
        foreach (var (path, contents) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(contents);
            _server.Files[Feed + "files/" + path] = bytes;
            entries.Add(new ReleaseFile { Path = path, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Url = "files/" + path });
        }
        _server.Files[Feed + "release.json"] = Encoding.UTF8.GetBytes(Sign(new ReleaseManifest { ReleaseId = id, Channel = channel, Files = entries }));
        return _patches.GetReleaseAsync(new Uri(Feed, "release.json"), channel);
    }

    private string Sign(ReleaseManifest manifest)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestSigning.JsonOptions);
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.Serialize(new { manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    private sealed class StartsGameWhileApplying(Action start) : IProgress<PatchProgress>
    {
        public void Report(PatchProgress value)
        {
            if (value.Stage == "Applying") start();
        }
    }
}
