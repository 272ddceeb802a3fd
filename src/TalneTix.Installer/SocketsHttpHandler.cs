#if NETFRAMEWORK
// net48 stand-in for SocketsHttpHandler (see the README).
namespace TalneTix.Installer;

/// <summary>
/// .NET Framework 에는 SocketsHttpHandler 가 없어 HttpClientHandler 위에 Downloader 가 쓰는 설정만 둔다.
/// AllowAutoRedirect, MaxAutomaticRedirections and AutomaticDecompression come from
/// HttpClientHandler; HttpClientHandler has no connect timeout, so ConnectTimeout is kept only for
/// the caller and a stalled connect ends with Downloader's idle timeout instead.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }
}
#endif
