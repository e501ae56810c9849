/*
 * Keeps a game folder in step with a signed release manifest fetched over HTTPS. It hashes local
 * files to find those that differ and downloads them into a staging folder under .telbetix,
 * resuming with range requests where it can, before promoting them into place. Installing holds an
 * exclusive lock file and repeatedly consults the injected game-running check before each change.
 * A transaction file naming the next and previous signed envelopes is written before any game file
 * is replaced. While that file exists, LoadInstalled reports nothing and InstallAsync first
 * finishes that transaction; installed.json is rewritten only after every file verifies.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telbetix.Launcher.Core;

public sealed class PatchService
{
    /// <summary>
    /// Paths relative to the install root, resolved through SafePaths.Inside; installed.json stores
    /// the raw signed envelope text, not a re-serialized manifest.
    /// </summary>
    private const string InstalledFile = ".telbetix/installed.json";
    private const string TransactionFile = ".telbetix/transaction.json";
    private readonly HttpClient _http;
    private readonly string _publicKeyPem;
    /// <summary>
    /// Defaults to a predicate that always returns false, so without one no game-running check ever
    /// blocks an operation.
    /// </summary>
    private readonly Func<bool> _isGameRunning;
    public PatchService(HttpClient http, string publicKeyPem, Func<bool>? isGameRunning = null)
    {
        _http = http;
        _publicKeyPem = publicKeyPem;
        _isGameRunning = isGameRunning ?? (static () => false);
    }

    /// <summary>
    /// Buffers the whole body in memory before verification, because the envelope's signature can
    /// only be checked over the complete text; the expected channel is passed through to
    /// VerifyEnvelope.
    /// </summary>
    public async Task<ReleaseManifest> GetReleaseAsync(Uri manifestUri, string expectedChannel, CancellationToken ct = default)
    {
        RequireHttps(manifestUri);
        using var response = await _http.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // EnsureResponse also re-checks the final request URI, so a redirect that lands on a
        // non-HTTPS address is rejected along with error statuses.
        EnsureResponse(response);
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before each write, so an oversized response fails as soon as it
            // crosses 32 MiB rather than after being fully read.
            if (output.Length + read > 32L * 1024 * 1024)
                throw new InvalidDataException("The release manifest exceeds the size limit.");
            output.Write(buffer, 0, read);
        }
        return ManifestSigning.VerifyEnvelope(Encoding.UTF8.GetString(output.ToArray()), _publicKeyPem, expectedChannel);
    }

    /// <summary>
    /// The lock lasts only while the returned stream stays open, so callers hold it in a using and
    /// must not dispose it before their last file change; an IOException from the exclusive open is
    /// rethrown with a clearer message.
    /// </summary>
    public static FileStream AcquireInstallLock(string installRoot)
    {
        var root = SafePaths.Root(installRoot);
        Directory.CreateDirectory(SafePaths.Inside(root, ".telbetix"));
        var lockPath = SafePaths.Inside(root, ".telbetix/update.lock");
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("This installation is already in use by another launcher operation.", exception); }
    }

    /// <summary>
    /// A pending transaction means the folder may be partly switched to the next release, so
    /// installed.json cannot be trusted to describe it.
    /// </summary>
    public ReleaseManifest? LoadInstalled(string installRoot)
    {
        var root = SafePaths.Root(installRoot);
        if (File.Exists(SafePaths.Inside(root, TransactionFile))) return null;
        return ReadInstalled(root);
    }
    /// <summary>
    /// Checks only file lengths, not hashes, so it is cheap but will not catch same-size
    /// corruption; a release with an empty file list counts as playable.
    /// </summary>
    public bool CanPlay(string installRoot)
    {
        var installed = LoadInstalled(installRoot);
        if (installed is null) return false;
        var root = SafePaths.Root(installRoot);
        return installed.Files.All(file => HasExpectedLength(SafePaths.Inside(root, file.Path), file.Size));
    }

    /// <summary>
    /// With repair requested or a transaction pending, the verification cache is loaded with
    /// rehashing forced, so no earlier cached result is reused.
    /// </summary>
    public async Task<PatchInspection> InspectAsync(string installRoot, ReleaseManifest release, bool repair = false, IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
    {
        release = Trusted(release);
        var root = SafePaths.Root(installRoot);
        using var gate = AcquireInstallLock(root);
        var recovery = File.Exists(SafePaths.Inside(root, TransactionFile));
        var cache = FileVerificationCache.Load(root, repair || recovery);
        var changed = await FindChangedAsync(root, release, progress, ct, cache).ConfigureAwait(false);
        await cache.SaveAsync(ct).ConfigureAwait(false);
        var installed = recovery ? null : ReadInstalled(root);
        // Current requires exact envelope text equality, so an identically described release
        // signed again still reports as not current even when every file matches.
        var current = !recovery && changed.Count == 0 && installed?.VerifiedEnvelope == release.VerifiedEnvelope;
        return new(changed.Count, changed.Sum(x => x.Size), current, recovery) { HashedFiles = cache.HashedFiles };
    }

    public async Task InstallAsync(string installRoot, ReleaseManifest release, Uri feedBase, IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
    {
        release = Trusted(release);
        RequireHttps(feedBase);
        if (!feedBase.AbsolutePath.EndsWith('/') || !string.IsNullOrEmpty(feedBase.Query) || !string.IsNullOrEmpty(feedBase.Fragment))
            throw new InvalidDataException("The patch base URL must be an HTTPS directory ending in '/'.");
        var root = SafePaths.Root(installRoot);
        using var gate = AcquireInstallLock(root);
        RequireGameClosed();

        // A committed transaction owns the next state. Never start a different or duplicate update ahead of recovery.
        if (File.Exists(SafePaths.Inside(root, TransactionFile)))
        {
            // The pending transaction's next release is completed from its own envelope, not from
            // the release passed in, and any files it still lacks are fetched from the current
            // feedBase.
            var transaction = ReadTransaction(root);
            var recoveryRelease = ManifestSigning.VerifyEnvelope(transaction.NextEnvelope, _publicKeyPem);
            var missing = await FindChangedAsync(root, recoveryRelease, progress, ct).ConfigureAwait(false);
            long recoveredBytes = 0;
            var recoveryBytes = missing.Sum(x => x.Size);
            for (var i = 0; i < missing.Count; i++)
            {
                RequireGameClosed();
                // DownloadAsync returns at once for files already staged as .ready, so recovery
                // after an interruption only transfers what is still absent.
                await DownloadAsync(root, missing[i], feedBase, recoveredBytes, recoveryBytes, i, missing.Count, progress, ct).ConfigureAwait(false);
                recoveredBytes += missing[i].Size;
            }
            // ApplyAsync deletes the transaction file on success, so the normal path below starts
            // from a settled state.
            await ApplyAsync(root, transaction, progress, ct).ConfigureAwait(false);
        }

        // Read after recovery so previous reflects the state recovery just committed; if the
        // requested release is that same one, nothing below needs downloading.
        var previous = ReadInstalled(root);
        var changed = await FindChangedAsync(root, release, progress, ct).ConfigureAwait(false);
        // Runs before any download so a path conflict fails without transferring bytes.
        RefuseUnmanagedOverwrites(root, release, previous);
        long completedBytes = 0; var totalBytes = changed.Sum(x => x.Size);
        for (var index = 0; index < changed.Count; index++)
        {
            // Cancellation between files leaves finished files as .ready and the current one as
            // .part, both reused by the next attempt.
            ct.ThrowIfCancellationRequested();
            RequireGameClosed();
            var file = changed[index];
            await DownloadAsync(root, file, feedBase, completedBytes, totalBytes, index, changed.Count, progress, ct).ConfigureAwait(false);
            completedBytes += file.Size;
        }

        // Final mutation gate: do not create a pending transaction or switch files
        // while the game executable/assets remain open after a long download.
        RequireGameClosed();
        ct.ThrowIfCancellationRequested();

        var next = new PatchTransaction(release.VerifiedEnvelope!, previous?.VerifiedEnvelope);
        // The journal is durable before the first destination is touched; if the process stops
        // during ApplyAsync, the next InstallAsync finds it and finishes the same release.
        await WriteAtomicAsync(root, TransactionFile, JsonSerializer.Serialize(next, ManifestSigning.JsonOptions), ct).ConfigureAwait(false);
        await ApplyAsync(root, next, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the caller's object with the manifest parsed from its envelope text, so the
    /// installed file list is always the one covered by the signature.
    /// </summary>
    private ReleaseManifest Trusted(ReleaseManifest manifest)
    {
        if (manifest.VerifiedEnvelope is null)
            throw new InvalidDataException("Only a verified signed release can be installed.");
        return ManifestSigning.VerifyEnvelope(manifest.VerifiedEnvelope, _publicKeyPem);
    }
    private ReleaseManifest? ReadInstalled(string root)
    {
        var path = SafePaths.Inside(root, InstalledFile);
        return File.Exists(path) ? ManifestSigning.VerifyEnvelope(ReadLimited(path), _publicKeyPem) : null;
    }
    /// <summary>
    /// Both envelopes are verified up front, so a tampered journal fails here before any file is
    /// staged or replaced; a JSON null throws.
    /// </summary>
    private PatchTransaction ReadTransaction(string root)
    {
        var transaction = JsonSerializer.Deserialize<PatchTransaction>(ReadLimited(SafePaths.Inside(root, TransactionFile)), ManifestSigning.JsonOptions)
            ?? throw new InvalidDataException("The pending patch transaction is invalid.");
        ManifestSigning.VerifyEnvelope(transaction.NextEnvelope, _publicKeyPem);
        if (transaction.PreviousEnvelope is not null) ManifestSigning.VerifyEnvelope(transaction.PreviousEnvelope, _publicKeyPem);
        return transaction;
    }
    /// <summary>
    /// The length is checked before reading, so a huge metadata file fails without being loaded
    /// into memory.
    /// </summary>
    private static string ReadLimited(string path)
    {
        if (new FileInfo(path).Length > 64L * 1024 * 1024) throw new InvalidDataException("Patch metadata exceeds the size limit.");
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Without a cache every listed file is fully hashed at its final path; the result keeps
    /// manifest order, which sets download order and progress indexes.
    /// </summary>
    private async Task<List<ReleaseFile>> FindChangedAsync(string root, ReleaseManifest release, IProgress<PatchProgress>? progress, CancellationToken ct, FileVerificationCache? cache = null)
    {
        var result = new List<ReleaseFile>();
        var totalBytes = release.Files.Sum(x => x.Size); long completedBytes = 0;
        for (var i = 0; i < release.Files.Count; i++)
        {
            var file = release.Files[i];
            progress?.Report(new PatchProgress("Inspecting", file.Path, completedBytes, totalBytes, i, release.Files.Count));
            if (cache is null ? !await MatchesAsync(SafePaths.Inside(root, file.Path), file, ct).ConfigureAwait(false) : !await cache.MatchesAsync(file, ct).ConfigureAwait(false)) result.Add(file);
            completedBytes += file.Size;
        }
        // A closing report at full progress is sent even when the release lists no files.
        progress?.Report(new PatchProgress("Inspecting", "", totalBytes, totalBytes, release.Files.Count, release.Files.Count));
        return result;
    }

    /// <summary>
    /// Files named by the previous manifest may be overwritten, compared case-insensitively; with
    /// no previous install the set is empty, so any existing file at a release path is refused,
    /// even one with matching content.
    /// </summary>
    private static void RefuseUnmanagedOverwrites(string root, ReleaseManifest release, ReleaseManifest? previous)
    {
        var managed = previous?.Files.Select(x => x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
        foreach (var file in release.Files)
        {
            var destination = SafePaths.Inside(root, file.Path);
            // A directory sitting where the release wants a file is always refused, managed or
            // not.
            if (Directory.Exists(destination) || (File.Exists(destination) && !managed.Contains(file.Path)))
                throw new IOException("The patch would replace an unmanaged file: " + file.Path + ". Choose a new game folder.");
            // Walks each ancestor up to the root: for a release path "data/maps/x.bin", an
            // existing file named "data/maps" or "data" makes the release impossible to lay out.
            for (var parent = Path.GetDirectoryName(destination); parent is not null && !parent.Equals(root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
                if (File.Exists(parent)) throw new IOException("The release changes a file into a folder at " + file.Path + ". Install this release in a new game folder.");
        }
    }

    private async Task DownloadAsync(string root, ReleaseFile file, Uri feedBase, long previousBytes, long totalBytes, int completedFiles, int totalFiles, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        // Staging is keyed by lowercase SHA-256, so several release paths with identical content
        // share one download and one .ready file.
        var ready = StagePath(root, file, ".ready");
        if (await MatchesAsync(ready, file, ct).ConfigureAwait(false))
        {
            progress?.Report(new PatchProgress("Downloading", file.Path, previousBytes + file.Size, totalBytes, completedFiles + 1, totalFiles));
            return;
        }
        // A .ready file that no longer verifies is discarded and rebuilt from the .part file or
        // the network.
        if (File.Exists(ready)) File.Delete(ready);
        var partial = StagePath(root, file, ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A partial longer than the signed size cannot be a prefix of the file, so it is dropped
        // and downloading restarts from byte 0.
        if (offset > file.Size) { File.Delete(partial); offset = 0; }
        // A partial already at full size skips the network and goes straight to hashing; the
        // existence check still creates an empty partial for a zero-byte file.
        if (offset < file.Size || !File.Exists(partial))
        {
            var uri = new Uri(feedBase, file.Url); RequireHttps(uri);
            // An absolute file.Url overrides feedBase during resolution, so this rejects entries
            // that point at another host or port.
            if (uri.GetLeftPart(UriPartial.Authority) != feedBase.GetLeftPart(UriPartial.Authority))
                throw new InvalidDataException("The file URL escaped its patch server.");
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            EnsureResponse(response);
            // For a resume of a 1000-byte file from offset 400, the only accepted header is bytes
            // 400-999/1000.
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                if (response.Content.Headers.ContentRange is not { Unit: "bytes" } range ||
                    range.From != offset || range.To != file.Size - 1 || range.Length != file.Size)
                    throw new InvalidDataException("The patch server returned an invalid download range.");
            }
            else if (response.StatusCode == HttpStatusCode.OK) offset = 0;
            else throw new InvalidDataException("Unexpected patch download response.");
            if (response.Content.Headers.ContentLength is { } length && length != file.Size - offset)
                throw new InvalidDataException("The patch download length does not match the signed release.");
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var buffer = new byte[128 * 1024]; int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Guards servers that send no Content-Length, stopping a stream that runs past the
                // signed size.
                if (offset + read > file.Size) throw new InvalidDataException("The patch download exceeds its signed file size.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                offset += read;
                progress?.Report(new PatchProgress("Downloading", file.Path, previousBytes + offset, totalBytes, completedFiles, totalFiles));
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            // Flush(true) asks the OS to write the bytes to disk, so the partial's length is
            // accurate for a later resume after a crash.
            output.Flush(true);
        }
        if (!await MatchesAsync(partial, file, ct).ConfigureAwait(false))
        {
            // A failed hash removes the partial, so the retry downloads from scratch instead of
            // resuming onto a bad prefix.
            File.Delete(partial);
            throw new InvalidDataException("Downloaded file failed SHA-256 verification: " + file.Path + ". Retry the update.");
        }
        File.Move(partial, ready, overwrite: true);
    }

    /// <summary>
    /// Used for both fresh installs and recovery; it is safe to run again on the same transaction
    /// because destinations that already verify are skipped.
    /// </summary>
    private async Task ApplyAsync(string root, PatchTransaction transaction, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        var next = ManifestSigning.VerifyEnvelope(transaction.NextEnvelope, _publicKeyPem);
        var previous = transaction.PreviousEnvelope is null ? null : ManifestSigning.VerifyEnvelope(transaction.PreviousEnvelope, _publicKeyPem);
        // Recovery and normal promotion share one promotion authority. A file is
        // never marked as verified until its final path has been read and hashed
        // again, including after a stale journal-derived cache could disagree.
        var cache = FileVerificationCache.Load(root, forceRehash: true);
        var totalBytes = next.Files.Sum(x => x.Size); long completedBytes = 0;
        for (var i = 0; i < next.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested(); RequireGameClosed();
            var file = next.Files[i];
            progress?.Report(new PatchProgress("Applying", file.Path, completedBytes, totalBytes, i, next.Files.Count));
            var destination = SafePaths.Inside(root, file.Path);
            // The cache was loaded with forced rehashing, so this reads and hashes the destination
            // file rather than trusting recorded state.
            if (!await cache.MatchesAsync(file, ct).ConfigureAwait(false))
            {
                // The staged file is copied, not moved, so it stays available for other paths with
                // the same hash and for a retry if this step fails.
                var source = StagePath(root, file, ".ready");
                if (!await MatchesAsync(source, file, ct).ConfigureAwait(false))
                    throw new InvalidDataException("Recovery requires a verified staged file for " + file.Path + ". Do not delete .telbetix while a patch is pending.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // One fixed temp path is reused per file; the copy completes and is flushed before
                // being renamed over the destination.
                var temp = SafePaths.Inside(root, ".telbetix/apply.tmp");
                await CopyDurableAsync(source, temp, ct).ConfigureAwait(false);
                RequireGameClosed();
                SafePaths.CheckAncestors(destination);
                File.Move(temp, destination, overwrite: true);
                // The destination is hashed again after the move, so only bytes that verify at
                // their final path count as installed.
                if (!await cache.MatchesAsync(file, ct).ConfigureAwait(false))
                    throw new InvalidDataException("Installed file failed SHA-256 verification: " + file.Path + ".");
            }
            completedBytes += file.Size;
        }
        var retained = next.Files.Select(x => x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Removes only paths present in the previous release and absent from the next, compared
        // case-insensitively; files the launcher never listed are left alone.
        foreach (var file in previous?.Files.Where(x => !retained.Contains(x.Path)) ?? [])
        {
            ct.ThrowIfCancellationRequested(); RequireGameClosed();
            var path = SafePaths.Inside(root, file.Path);
            if (File.Exists(path)) File.Delete(path);
        }
        RequireGameClosed();
        // installed.json is written before the journal is deleted, so a stop between the two
        // leaves a transaction that recovery reapplies with every file already matching.
        await WriteAtomicAsync(root, InstalledFile, transaction.NextEnvelope, ct).ConfigureAwait(false);
        File.Delete(SafePaths.Inside(root, TransactionFile));
        await cache.SaveAsync(ct).ConfigureAwait(false);
        // Staging is cleared only after the transaction is gone, because until then recovery may
        // still need these files.
        foreach (var file in next.Files) { var p = StagePath(root, file, ".ready"); if (File.Exists(p)) File.Delete(p); }
        progress?.Report(new PatchProgress("Ready", "", totalBytes, totalBytes, next.Files.Count, next.Files.Count));
    }

    /// <summary>
    /// Both paths have their ancestors checked before opening, and the flush to disk precedes the
    /// rename in ApplyAsync.
    /// </summary>
    private static async Task CopyDurableAsync(string source, string destination, CancellationToken ct)
    {
        SafePaths.CheckAncestors(source);
        SafePaths.CheckAncestors(destination);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await input.CopyToAsync(output, ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
        output.Flush(true);
    }
    /// <summary>
    /// The temporary sits beside the target (for example ".telbetix/installed.json.tmp") and is
    /// renamed over it, so readers see the old or the new contents in full, never a partial write.
    /// </summary>
    private static async Task WriteAtomicAsync(string root, string relativePath, string contents, CancellationToken ct)
    {
        var path = SafePaths.Inside(root, relativePath); var temporary = SafePaths.Inside(root, relativePath + ".tmp");
        var bytes = Encoding.UTF8.GetBytes(contents);
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false); await stream.FlushAsync(ct).ConfigureAwait(false); stream.Flush(true);
        }
        File.Move(temporary, path, overwrite: true);
    }
    /// <summary>
    /// For example a Sha256 of "AB12" with suffix ".part" maps to ".telbetix/staging/ab12.part"
    /// under the root.
    /// </summary>
    private static string StagePath(string root, ReleaseFile file, string suffix) => SafePaths.Inside(root, ".telbetix/staging/" + file.Sha256.ToLowerInvariant() + suffix);
    private static bool HasExpectedLength(string path, long size) => File.Exists(path) && new FileInfo(path).Length == size;
    /// <summary>
    /// A missing file or a wrong length returns false without hashing; the hex comparison ignores
    /// case because Convert.ToHexString yields uppercase while manifests may use lowercase.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, ReleaseFile file, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); if (!HasExpectedLength(path, file.Size)) return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    private void RequireGameClosed()
    {
        if (_isGameRunning()) throw new IOException("Close the game before installing, updating or repairing its files.");
    }

    /// <summary>
    /// Rejects relative URIs, any scheme other than https, and URIs that carry user info.
    /// </summary>
    private static void RequireHttps(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidDataException("Patch downloads require HTTPS with normal certificate validation.");
    }

    private static void EnsureResponse(HttpResponseMessage response)
    {
        if (response.RequestMessage?.RequestUri is { } uri) RequireHttps(uri);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Serialized as transaction.json; PreviousEnvelope is null on a first install, so no old files
    /// are deleted.
    /// </summary>
    private sealed record PatchTransaction(string NextEnvelope, string? PreviousEnvelope);
}

/// <summary>
/// VerifiedEnvelope is internal and ignored by JSON, so a deserialized manifest never carries it;
/// only manifests from signature verification have it, and Trusted refuses those without it.
/// </summary>
public sealed class ReleaseManifest
{
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? VerifiedEnvelope { get; set; }

    public int SchemaVersion { get; init; } = 1;
    public string ReleaseId { get; init; } = "";
    public string Channel { get; init; } = "test";
    public string ClientBuild { get; init; } = "";
    public string AssetRevision { get; init; } = "";
    public string ClientExecutable { get; init; } = "client/cuo.exe";
    public string AssetDirectory { get; init; } = "assets";
    public string ClientVersion { get; init; } = "7.0.23.1";
    public string ServerHost { get; init; } = "127.0.0.1";
    public int ServerPort { get; init; } = 2593;
    public string Notes { get; init; } = "";
    /// <summary>
    /// List order drives inspection, download and apply order and the file indexes in progress
    /// reports.
    /// </summary>
    public List<ReleaseFile> Files { get; init; } = new();
}

/// <summary>
/// Size and Sha256 must match the bytes both in staging and at the final path; Path is relative to
/// the install root and Url is resolved against the patch base, which must stay on that base's
/// host.
/// </summary>
public sealed class ReleaseFile
{
    public long Size { get; init; }
    public string Path { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string Url { get; init; } = "";
}
