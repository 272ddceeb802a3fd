/*
 * The install marker: a JSON record in the install root of what this installer created there and
 * elsewhere. Its presence makes the next run a repair, and uninstall removes only what it lists.
 */
using System.Text.Json;

namespace TalneTix.Installer;

public sealed class InstallMarker
{
    public const string FileName = "TalneTix.install.json";

    public string InstallRoot { get; set; } = "";
    /// <summary>설치기가 설치 폴더 자체를 만들었는지. 그때만 제거 시 빈 폴더를 지운다.</summary>
    public bool CreatedRoot { get; set; }
    /// <summary>"installing" 또는 "installed".</summary>
    public string State { get; set; } = "";
    public string? ManifestSha256 { get; set; }
    public string? InstalledUtc { get; set; }
    /// <summary>설치 폴더 바로 아래에 설치기가 둔 파일 이름.</summary>
    public List<string> OwnedRootFiles { get; set; } = new();
    public List<string> Shortcuts { get; set; } = new();
    public List<string> CreatedFolders { get; set; } = new();
    public LauncherSettingsRecord? LauncherSettings { get; set; }
    public string? UninstallRegistryKey { get; set; }

    public static string PathIn(string root) => Path.Combine(root, FileName);

    /// <summary>표식이 없거나 읽을 수 없으면 null.</summary>
    public static InstallMarker? TryRead(string root)
    {
        try { return JsonSerializer.Deserialize<InstallMarker>(File.ReadAllBytes(PathIn(root)), TextHelpers.Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>임시 파일에 쓴 뒤 바꿔 넣어, 중간에 끊겨도 반쯤 쓴 표식이 남지 않게 한다.</summary>
    public void Write(string root)
    {
        var path = PathIn(root);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, TextHelpers.Json), TextHelpers.Utf8NoBom);
        File.Move(path + ".tmp", path, true);
    }
}
