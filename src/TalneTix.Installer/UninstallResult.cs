namespace TalneTix.Installer;

public sealed class UninstallResult
{
    public List<string> Removed { get; } = new();
    public List<string> Kept { get; } = new();
    public List<string> Notes { get; } = new();
    public string? PendingSelfDelete { get; set; }
    /// <summary>설치 폴더가 실제로 삭제됐는지.</summary>
    public bool RootRemoved { get; set; }
}
