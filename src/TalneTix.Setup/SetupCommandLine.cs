/*
 * Turns the installer's arguments into an InstallOptions, plus the Quiet, Uninstall and Help flags
 * and an optional log path. Parse first seeds the options from assembly metadata and the running
 * executable's path, then applies the arguments left to right. A later option therefore overrides
 * an earlier one with the same target, and each --no-* switch clears its target to null. Any
 * malformed or unknown argument throws InstallerException with UserError, which Program turns into
 * a message and an exit code.
 */
using System.Reflection;
using TalneTix.Installer;

namespace TalneTix.Setup;

/// <summary>
/// 명령줄 옵션. 무인 모드는 비대화형이므로 결과는 종료 코드와 로그로만 전한다.
/// </summary>
internal sealed class SetupCommandLine
{
    /// <summary>
    /// Printed for --help and appended to parse-error dialogs; Parse does not consult it.
    /// </summary>
    public const string Usage = """
        TalneTixSetup.exe [옵션]
          (옵션 없음)                 창을 띄워 설치
          --quiet                     창 없이 무인 설치/제거 (결과는 종료 코드와 --log)
          --uninstall                 설치 표식에 적힌 항목만 제거
          --install-root <폴더>       설치 폴더 (기본 %LOCALAPPDATA%\TalneTix)
          --payload-base <URL>        다운로드 주소 (https 또는 127.0.0.1 http). 목록 해시 고정은 그대로 적용
          --start-menu-root <폴더>    시작 메뉴 Programs 폴더 대체
          --no-start-menu             시작 메뉴 바로가기 만들지 않음
          --desktop-dir <폴더>        바탕화면 폴더 대체
          --no-desktop-shortcut       바탕화면 바로가기 만들지 않음
          --launcher-settings <파일>  tPoseidon launcher.json 경로 대체
          --no-launcher-settings      런처 설정을 건드리지 않음
          --uninstall-reg-key <키>    HKCU 아래 '앱 및 기능' 키 대체
          --no-uninstall-entry        '앱 및 기능' 등록 안 함
          --no-self-copy              설치 폴더에 설치기 사본을 두지 않음
          --test-free-space <바이트>  여유 공간 부족 시험용
          --log <파일>                진행 기록 파일

        """;

    /// <summary>
    /// Starts with the InstallOptions defaults, which Parse then overwrites field by field.
    /// </summary>
    public InstallOptions Options { get; } = new();
    public bool Quiet { get; private set; }
    public bool Uninstall { get; private set; }
    public bool Help { get; private set; }
    public string? LogPath { get; private set; }

    /// <summary>
    /// Looks up an AssemblyMetadata attribute on this assembly by exact, case-sensitive key; the
    /// first match wins, and a missing key yields an empty string.
    /// </summary>
    public static string BuildMetadata(string key)
    {
        var attributes = typeof(SetupCommandLine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
        return attributes.FirstOrDefault(a => a.Key == key)?.Value ?? "";
    }

    /// <summary>
    /// Always false; Program only prints it in the start log line.
    /// </summary>
    public static bool IsTestBuild => false;

    public static SetupCommandLine Parse(string[] args)
    {
        var command = new SetupCommandLine();
        var o = command.Options;

        // The pinned manifest hash comes only from build metadata; no argument changes it, and
        // --payload-base leaves it in force.
        o.PinnedManifestSha256 = BuildMetadata("PinnedManifestSha256");

        // When the metadata value is blank, the InstallOptions default payload base stays in
        // place.
        var payload = BuildMetadata("PayloadBase");
        if (!string.IsNullOrWhiteSpace(payload))
            o.PayloadBase = new Uri(payload);

        // The running installer's own path is recorded for the self copy; --no-self-copy clears
        // it. The assembly's file is used because under Mono the process is the runtime.
        o.SelfExePath = typeof(SetupCommandLine).Assembly.Location;

        for (var i = 0; i < args.Length; i++)
        {
            // Next captures i, so it consumes the option's value and moves the loop past it; an
            // option in last position with no value throws UserError, e.g. a trailing --log.
            string Next()
            {
                if (i + 1 >= args.Length)
                    throw new InstallerException(args[i] + " 뒤에 값이 필요합니다.", (int)ExitCodes.UserError);
                return args[++i];
            }

            // Lowercasing makes matching case-insensitive, so --QUIET works; only quiet, uninstall
            // and help also accept a slash form.
            switch (args[i].ToLowerInvariant())
            {
                case "--quiet" or "/quiet":
                    command.Quiet = true;
                    break;
                case "--uninstall" or "/uninstall":
                    command.Uninstall = true;
                    break;
                case "--help" or "-h" or "/?":
                    command.Help = true;
                    break;
                case "--install-root":
                    o.InstallRoot = Next();
                    break;
                case "--payload-base":
                    {
                        var value = Next();
                        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
                            throw new InstallerException("--payload-base 주소가 올바르지 않습니다.", (int)ExitCodes.UserError);
                        // An absolute URI must still pass Downloader.ValidateBase, and the value
                        // it returns becomes the payload base.
                        o.PayloadBase = Downloader.ValidateBase(uri);
                        break;
                    }
                case "--start-menu-root":
                    o.StartMenuPrograms = Next();
                    break;
                case "--no-start-menu":
                    o.StartMenuPrograms = null;
                    break;
                case "--desktop-dir":
                    o.DesktopDirectory = Next();
                    break;
                case "--no-desktop-shortcut":
                    o.DesktopDirectory = null;
                    break;
                case "--launcher-settings":
                    o.LauncherSettingsPath = Next();
                    break;
                case "--no-launcher-settings":
                    o.LauncherSettingsPath = null;
                    break;
                case "--uninstall-reg-key":
                    {
                        // Empty values, values starting with a backslash, and values containing
                        // '..' anywhere are rejected, e.g. Software\..\Run.
                        var value = Next();
                        // HKCU 아래 하위 키여야 한다. 상위로 벗어나는 경로는 받지 않는다.
                        if (value.Contains("..", StringComparison.Ordinal)
                            || value.StartsWith('\\') || value.Length == 0)
                            throw new InstallerException("--uninstall-reg-key 값이 올바르지 않습니다.",
                                (int)ExitCodes.UserError);
                        o.UninstallRegistryKey = value;
                        break;
                    }
                case "--no-uninstall-entry":
                    o.UninstallRegistryKey = null;
                    break;
                case "--no-self-copy":
                    o.SelfExePath = null;
                    break;
                case "--test-free-space":
                    {
                        var value = Next();
                        // Only non-negative whole numbers pass: 0 is accepted, while -1 or 1.5 are
                        // refused.
                        if (!long.TryParse(value, out var bytes) || bytes < 0)
                            throw new InstallerException("--test-free-space 값이 올바르지 않습니다.", (int)ExitCodes.UserError);
                        o.SimulatedFreeBytes = bytes;
                        break;
                    }
                case "--log":
                    command.LogPath = Next();
                    break;
                default:
                    // Anything unrecognized, including a bare positional argument or a slash form
                    // that the option lacks, stops parsing with UserError.
                    throw new InstallerException("알 수 없는 옵션: " + args[i], (int)ExitCodes.UserError);
            }
        }

        return command;
    }
}
