using System.Diagnostics;
using System.Text.Json;
using Telbetix.Launcher;
using Telbetix.Launcher.Core;
using Velopack;

VelopackApp.Build().Run();

var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
var settingsPath = Path.Combine(dataFolder, "Telbetix", "launcher.json");
var command = args.FirstOrDefault();
if (command is not ("status" or "update" or "repair" or "play" or "website" or "self-update"))
{
    Console.Error.WriteLine("Usage: Telbetix.Launcher status | update | repair | play | website | self-update");
    Console.Error.WriteLine("Settings: " + settingsPath);
    return 1;
}

try
{
    var settings = File.Exists(settingsPath)
        ? JsonSerializer.Deserialize<LauncherSettingsValues>(File.ReadAllText(settingsPath), JsonSerializerOptions.Web) ?? new()
        : new LauncherSettingsValues();
    if (command == "website")
    {
        Process.Start(new ProcessStartInfo(settings.WebsiteUrl) { UseShellExecute = true });
        return 0;
    }
    if (settings.PublicKeyPath == "")
        throw new InvalidDataException("Set PublicKeyPath, the release signing key, in " + settingsPath + ".");
    using var http = new HttpClient();
    var key = File.ReadAllText(settings.PublicKeyPath);
    var feed = new Uri(settings.GameFeedUrl);
    ReleaseManifest? release = null;
    var patches = new PatchService(http, key, () =>
        release is not null && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(release.ClientExecutable)).Length > 0);

    switch (command)
    {
        case "play":
            var installed = patches.CanPlay(settings.InstallDirectory) ? patches.LoadInstalled(settings.InstallDirectory)! : null;
            if (installed is null)
                throw new IOException("The game is not installed or not complete. Run update first.");
            var root = SafePaths.Root(settings.InstallDirectory);
            var client = SafePaths.Inside(root, installed.ClientExecutable);
            var start = new ProcessStartInfo(client) { WorkingDirectory = Path.GetDirectoryName(client) };
            foreach (var argument in new[] { "-uopath", SafePaths.Inside(root, installed.AssetDirectory), "-ip", installed.ServerHost,
                         "-port", installed.ServerPort.ToString(), "-clientversion", installed.ClientVersion })
                start.ArgumentList.Add(argument);
            Process.Start(start);
            break;
        case "self-update":
            var updates = new UpdateManager(new SignedLauncherSource(new Uri(settings.LauncherFeedUrl), key, http));
            var update = await updates.CheckForUpdatesAsync();
            if (update is null)
            {
                Console.WriteLine("The launcher is current.");
                break;
            }
            await updates.DownloadUpdatesAsync(update, percent => Console.WriteLine($"Downloading the launcher: {percent}%"));
            updates.ApplyUpdatesAndRestart(update.TargetFullRelease);
            break;
        default:
            release = await patches.GetReleaseAsync(new Uri(feed, "release.json"), settings.Channel);
            var inspection = await patches.InspectAsync(settings.InstallDirectory, release, repair: command == "repair");
            if (command == "status")
            {
                Console.WriteLine($"Release {release.ReleaseId}: " + (inspection.NeedsRecovery ? "an interrupted update will be finished."
                    : inspection.IsCurrent ? "the game is current."
                    : $"{inspection.ChangedFiles} files ({inspection.ChangedBytes} bytes) to download."));
                break;
            }
            if (!inspection.IsCurrent)
                await patches.InstallAsync(settings.InstallDirectory, release, feed, new ConsoleProgress());
            Console.WriteLine($"Release {release.ReleaseId} is installed: the game is ready.");
            break;
    }
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Reports each step as it happens, in order (Progress<T> would post them to the thread pool).
sealed class ConsoleProgress : IProgress<PatchProgress>
{
    public void Report(PatchProgress value) =>
        Console.WriteLine($"{value.Stage} {value.Path} {value.CompletedBytes}/{value.TotalBytes} bytes");
}
