namespace TalneTix.Installer;

/// <summary>
/// 설치 설정. 기본값은 Windows 사용자 폴더 기준이며, 명령줄이 값을 바꾸거나 --no-* 로 null 로 지운다.
/// null 인 항목(바로가기, 런처 설정, 등록 항목, 설치기 사본)은 만들지 않는다.
/// </summary>
public sealed class InstallOptions
{
    public string InstallRoot { get; set; } = Path.Combine(Folder(Environment.SpecialFolder.LocalApplicationData) ?? "", "TalneTix");

    /// <summary>빌드 메타데이터가 비어 있을 때 쓰는 다운로드 주소.</summary>
    public Uri PayloadBase { get; set; } = new("https://download.talnetix.com/trickster/");

    /// <summary>목록(manifest.json)의 SHA-256. 비어 있으면 어떤 목록도 받아들이지 않는다.</summary>
    public string PinnedManifestSha256 { get; set; } = "";

    /// <summary>필요한 공간 위에 더 남겨 둘 여유.</summary>
    public long SafetyMarginBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>설정하면 실제 드라이브 대신 이 값을 남은 공간으로 본다(시험용).</summary>
    public long? SimulatedFreeBytes { get; set; }

    public string? SelfExePath { get; set; }

    public string? LauncherSettingsPath { get; set; } =
        Folder(Environment.SpecialFolder.ApplicationData) is { } appData ? Path.Combine(appData, "tPoseidon", "launcher.json") : null;

    public string? StartMenuPrograms { get; set; } = Folder(Environment.SpecialFolder.Programs);

    public string? DesktopDirectory { get; set; } = Folder(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>HKCU 아래 '앱 및 기능' 키.</summary>
    public string? UninstallRegistryKey { get; set; } = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalneTix.Trickster";

    // A special folder this system does not have comes back empty; it counts as absent rather
    // than as a relative path.
    private static string? Folder(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        return path.Length > 0 ? path : null;
    }
}
