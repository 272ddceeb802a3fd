/*
 * Carries the outcome of an install or repair run: where the launcher and descriptor landed,
 * shortcuts made, notes, counts of fetched chunks and checked files.
 */
namespace TalneTix.Installer;

public sealed class InstallResult
{
    public string InstallRoot { get; init; } = "";
    public string LauncherExecutable { get; init; } = "";
    /// <summary>런처에 넘기는 .tposeidon-server 파일.</summary>
    public string DescriptorPath { get; init; } = "";
    public List<string> Shortcuts { get; init; } = new();
    public List<string> Notes { get; init; } = new();
    public int DownloadedChunks { get; init; }
    public int VerifiedFiles { get; init; }
    public bool WasRepair { get; init; }
}
