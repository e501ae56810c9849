namespace Telbetix.Launcher.Core;

public sealed record PatchProgress(string Stage, string Path, long CompletedBytes, long TotalBytes, int CompletedFiles, int TotalFiles);
