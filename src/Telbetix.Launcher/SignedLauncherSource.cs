/*
 * Velopack update source that accepts launcher packages only from a release feed signed with
 * RSA-PSS over SHA-256. GetReleaseFeed downloads releases.win.json and its detached signature,
 * checks them against the PEM key, validates every asset and records a snapshot of each in
 * _verified. DownloadReleaseEntry accepts only an entry that matches a recorded snapshot. It
 * streams the file to a temporary path while enforcing the signed size and SHA-256, then moves it
 * into place. A feed must therefore be fetched before any download, and each fetch replaces the
 * recorded set.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Telbetix.Launcher;

public sealed class SignedLauncherSource : IUpdateSource
{
    private readonly Uri _baseUri;
    private readonly string _publicKey;
    private readonly HttpClient _http;
    /// <summary>
    /// Filled only after the signature and every asset pass validation, keyed by exact file name;
    /// downloads are looked up here.
    /// </summary>
    private readonly Dictionary<string, TrustedAsset> _verified = new(StringComparer.Ordinal);

    public SignedLauncherSource(Uri baseUri, string publicKey, HttpClient http)
    {
        _publicKey = publicKey;
        _http = http;
        _baseUri = ValidateBaseUri(baseUri);
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // Cleared first so that a rejected or failed feed leaves nothing downloadable from an
        // earlier fetch.
        _verified.Clear();
        if (channel != "win")
        {
            throw new InvalidDataException("Unexpected launcher update channel.");
        }

        // One 30-second budget covers both the feed download and the signature download.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The feed is capped at 4 MiB (4,194,304 bytes) and the signature at 8 KiB.
        var content = await ReadSmallAsync(new Uri(_baseUri, "releases.win.json"), 4 * 1024 * 1024, timeout.Token);
        var signature = await ReadSmallAsync(new Uri(_baseUri, "releases.win.json.sig"), 8 * 1024, timeout.Token);
        using var key = RSA.Create();
        key.ImportFromPem(_publicKey);
        if (key.KeySize < 2048)
        {
            throw new InvalidDataException("Launcher updates require an RSA key of at least 2048 bits.");
        }
        // The signature file holds base64 text, trimmed of surrounding whitespace. It is checked
        // against the raw downloaded bytes before any JSON is parsed.
        var signed = key.VerifyData(
            content,
            Convert.FromBase64String(Encoding.UTF8.GetString(signature).Trim()),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        if (!signed)
        {
            throw new InvalidDataException("The launcher update signature is invalid.");
        }

        var feed = VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(content));
        // Assets are gathered locally, so _verified stays empty if any asset fails partway through
        // the list.
        var copies = new Dictionary<string, TrustedAsset>(StringComparer.Ordinal);
        foreach (var asset in feed.Assets)
        {
            // File names may contain only ASCII letters, digits, '-', '.' and '_'. No '/', '?',
            // '#' or ':' can appear, so the name resolves as a file inside the feed directory.
            // SHA256 must be 64 hex characters, which is 32 bytes.
            if (asset.PackageId != "ChroniclesOfTelbetix" ||
                string.IsNullOrEmpty(asset.FileName) ||
                asset.Version is null ||
                asset.FileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_') ||
                !asset.FileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) ||
                asset.SHA256?.Length != 64 ||
                !asset.SHA256.All(char.IsAsciiHexDigit) ||
                asset.Size <= 0)
            {
                throw new InvalidDataException("The launcher update contains an invalid package.");
            }
            // Any two assets with the same ordinal file name reject the whole feed.
            if (!copies.TryAdd(asset.FileName, TrustedAsset.Snapshot(asset)))
            {
                throw new InvalidDataException("The launcher update contains duplicate packages.");
            }
        }
        foreach (var (fileName, asset) in copies)
        {
            _verified.Add(fileName, asset);
        }
        return feed;
    }

    public async Task DownloadReleaseEntry(
        IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        // Record equality compares every snapshot field. An entry with a known name but an altered
        // size, hash or version is still rejected.
        if (releaseEntry.FileName is null ||
            !_verified.TryGetValue(releaseEntry.FileName, out var trusted) ||
            trusted != TrustedAsset.Snapshot(releaseEntry))
        {
            throw new InvalidDataException("The package is not in the signed launcher feed.");
        }

        // The random suffix gives a fresh sibling path. FileMode.CreateNew fails rather than
        // overwrite an existing file.
        var temporary = localFile + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            using var response = await _http.GetAsync(
                new Uri(_baseUri, trusted.FileName), HttpCompletionOption.ResponseHeadersRead, cancelToken);
            EnsureResponse(response);
            await using var input = await response.Content.ReadAsStreamAsync(cancelToken);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int previous = -1;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancelToken);
                    if (read == 0)
                    {
                        break;
                    }
                    total += read;
                    // The download stops as soon as more bytes arrive than the signed size allows.
                    if (total > trusted.Size)
                    {
                        throw new InvalidDataException("Launcher package exceeded its signed size.");
                    }
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                    // For example, with a size of 1,000,000 and 250,000 bytes read, this gives 25.
                    // Progress is reported only when the whole percentage changes.
                    var percent = (int)(total * 100d / trusted.Size);
                    if (percent != previous)
                    {
                        progress(percent);
                        previous = percent;
                    }
                }
                // ToHexString yields uppercase hex, while the feed may use lowercase, hence the
                // case-insensitive comparison.
                var digest = Convert.ToHexString(hash.GetHashAndReset());
                // The total check also catches a body that ends short of the signed size.
                if (total != trusted.Size || !digest.Equals(trusted.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Launcher package checksum did not match its signature.");
                }
                await output.FlushAsync(cancelToken);
                // Flush(true) pushes OS buffers to disk before the file is moved over localFile.
                output.Flush(true);
            }
            cancelToken.ThrowIfCancellationRequested();
            // Replaces any existing localFile only after the size, hash and cancellation checks
            // have passed.
            File.Move(temporary, localFile, true);
        }
        catch
        {
            // Errors while deleting the temporary file are swallowed so that the original
            // exception is the one rethrown.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private async Task<byte[]> ReadSmallAsync(Uri uri, int maxBytes, CancellationToken ct)
    {
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        EnsureResponse(response);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Checked before writing: with maxBytes 8192, 8000 bytes held and a 500-byte read,
            // 8500 exceeds the limit and the download stops.
            if (memory.Length + read > maxBytes)
            {
                throw new InvalidDataException("Launcher feed is too large.");
            }
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    private static Uri ValidateBaseUri(Uri uri)
    {
        RequireHttps(uri);
        // A trailing '/' is required because relative resolution replaces the last path segment. A
        // base of "/launcher/app" would turn "releases.win.json" into
        // "/launcher/releases.win.json".
        if (!uri.AbsolutePath.EndsWith('/') || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException("The launcher feed must be an HTTPS directory ending in '/'.");
        }
        return uri;
    }

    private static void RequireHttps(Uri uri)
    {
        // Relative URIs, other schemes and URIs carrying user credentials are all rejected.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("Launcher updates require HTTPS with normal certificate validation.");
        }
    }

    private static void EnsureResponse(HttpResponseMessage response)
    {
        // The URI on the response's request is checked, so a redirect that HttpClient followed off
        // HTTPS fails here.
        if (response.RequestMessage?.RequestUri is { } uri)
        {
            RequireHttps(uri);
        }
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Version is stored as a string so that snapshots compare by value through record equality.
    /// </summary>
    private sealed record TrustedAsset(
        string FileName,
        long Size,
        string? Sha256,
        string? Sha1,
        string PackageId,
        string? Version,
        VelopackAssetType Type)
    {
        public static TrustedAsset Snapshot(VelopackAsset asset) => new(
            asset.FileName, asset.Size, asset.SHA256, asset.SHA1, asset.PackageId, asset.Version?.ToString(), asset.Type);
    }
}
