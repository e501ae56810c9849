using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Telbetix.Launcher.Core;

// Remembers the size, write time and SHA-256 of installed files, so that an up-to-date game is not read again at every start.
public sealed class FileVerificationCache
{
    private const string CacheFile = ".telbetix/verification.json";
    private readonly string _root;
    private readonly bool _forceRehash;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    private FileVerificationCache(string root, bool forceRehash)
    {
        _root = root;
        _forceRehash = forceRehash;
    }

    public int HashedFiles { get; private set; }

    public static FileVerificationCache Load(string root, bool forceRehash)
    {
        var cache = new FileVerificationCache(root, forceRehash);
        var path = SafePaths.Inside(root, CacheFile);
        if (forceRehash || !File.Exists(path)) return cache;
        try
        {
            foreach (var entry in JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), ManifestSigning.JsonOptions) ?? [])
                cache._entries[entry.Path] = entry;
        }
        catch (JsonException) { } // A damaged cache only means that every file is hashed again.
        return cache;
    }

    public async Task<bool> MatchesAsync(ReleaseFile file, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var info = new FileInfo(SafePaths.Inside(_root, file.Path));
        if (!info.Exists || info.Length != file.Size) return false;
        var written = info.LastWriteTimeUtc;
        if (!_forceRehash && _entries.TryGetValue(file.Path, out var known) && known.Size == info.Length &&
            known.LastWriteTimeUtc == written && known.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            return true;
        string sha256;
        await using (var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        HashedFiles++;
        _entries[file.Path] = new Entry(file.Path, info.Length, written, sha256);
        return sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public async Task SaveAsync(CancellationToken ct)
    {
        var path = SafePaths.Inside(_root, CacheFile);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(_entries.Values, ManifestSigning.JsonOptions), ct).ConfigureAwait(false);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private sealed record Entry(string Path, long Size, DateTime LastWriteTimeUtc, string Sha256);
}
