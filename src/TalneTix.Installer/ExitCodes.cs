namespace TalneTix.Installer;

/// <summary>
/// 설치기 종료 코드. 엔진이 직접 쓰는 1(기본)·2(설치 폴더 거부)·3(폴더 충돌)·5(무결성)·10(제거 거부)과
/// 겹치지 않게 정한다. DiskFull 은 엔진이 디스크 부족에 쓰는 6 과 같다.
/// </summary>
public enum ExitCodes
{
    Success = 0,
    UserError = 4,
    DiskFull = 6,
    Cancelled = 7,
    OfflineMissing = 8,
    WriteFailure = 9,
}

/// <summary>다운로드 쪽에서 쓰는 종료 코드.</summary>
public static class ExitCode
{
    /// <summary>--payload-base 도 ValidateBase 를 거치므로 명령줄 오류와 같은 값이다.</summary>
    public const int BadArguments = (int)ExitCodes.UserError;
    public const int DownloadFailed = 11;
    public const int ManifestTooLarge = 12;
}
