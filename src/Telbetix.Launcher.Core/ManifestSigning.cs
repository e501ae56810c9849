using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Telbetix.Launcher.Core;

public static class ManifestSigning
{
    public static JsonSerializerOptions JsonOptions { get; } = JsonSerializerOptions.Web;

    public static ReleaseManifest VerifyEnvelope(string envelope, string publicKeyPem, string? expectedChannel = null)
    {
        using var key = RSA.Create();
        key.ImportFromPem(publicKeyPem);
        if (key.KeySize < 2048)
            throw new InvalidDataException("Game releases require an RSA key of at least 2048 bits.");
        ReleaseManifest? manifest;
        try
        {
            var signed = JsonSerializer.Deserialize<SignedEnvelope>(envelope, JsonOptions) ?? throw new JsonException();
            var bytes = Convert.FromBase64String(signed.Manifest);
            if (!key.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new InvalidDataException("The release signature is invalid.");
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(bytes, JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentNullException)
        {
            throw new InvalidDataException("The release is not a valid signed envelope.", exception);
        }
        if (manifest?.SchemaVersion != 1)
            throw new InvalidDataException("The release uses an unsupported schema version.");
        if (expectedChannel is not null && manifest.Channel != expectedChannel)
            throw new InvalidDataException("The release belongs to the channel '" + manifest.Channel + "', not '" + expectedChannel + "'.");
        var probe = SafePaths.Root(AppContext.BaseDirectory); // any folder tells whether a path stays inside it
        foreach (var file in manifest.Files)
        {
            SafePaths.Inside(probe, file.Path);
            if (file.Sha256?.Length != 64 || !file.Sha256.All(char.IsAsciiHexDigit) || file.Size < 0)
                throw new InvalidDataException("The release lists an invalid file: " + file.Path + ".");
        }
        manifest.VerifiedEnvelope = envelope;
        return manifest;
    }

    private sealed record SignedEnvelope(string Manifest, string Signature);
}
