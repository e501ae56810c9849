/*
 * Immutable settings record with the install directory, the game and launcher feed addresses, the
 * website address, the public key path and the update channel.
 */
namespace Telbetix.Launcher;

public sealed record LauncherSettingsValues
{
    public string InstallDirectory { get; init; } = "";
    public string GameFeedUrl { get; init; } = "https://telbetix.example/launcher/game/";
    public string WebsiteUrl { get; init; } = "https://telbetix.example/";
    public string PublicKeyPath { get; init; } = "";
    public string LauncherFeedUrl { get; init; } = "https://telbetix.example/launcher/app/";
    public string Channel { get; init; } = "test";
}
