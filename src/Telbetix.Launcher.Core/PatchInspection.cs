namespace Telbetix.Launcher.Core;

public sealed record PatchInspection(int ChangedFiles, long ChangedBytes, bool IsCurrent, bool NeedsRecovery)
{
    /// <summary>How many files this inspection actually read and hashed.</summary>
    public int HashedFiles { get; init; }
}
