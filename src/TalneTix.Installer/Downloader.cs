/*
 * Fetches installer files from a validated base address. GetSmallAsync reads a size-capped
 * document into memory, while DownloadVerifiedAsync calls DownloadOnceAsync up to five times,
 * resuming partial files with Range requests, then checks the file's size and SHA-256. All
 * requests share one HttpClient with no overall timeout, and stalls are caught by a per-read idle
 * cancellation instead. The partly written destination file is the state carried from one attempt
 * to the next.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace TalneTix.Installer;

public sealed class Downloader : IDisposable
{
    /// <summary>
    /// Restarted before each read, so only 60 seconds without data cancels a download, however long
    /// it runs overall.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    private const int MaxAttempts = 5;

    private readonly HttpClient _http;
    private readonly Uri _base;

    public Downloader(Uri baseUri, HttpMessageHandler? handler = null)
    {
        _base = ValidateBase(baseUri);
        // Decompression is off so the bytes counted, hashed and resumed are the raw bytes the
        // server sends.
        var messageHandler = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        _http = new HttpClient(messageHandler) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("TalneTixSetup", "1.0"));
    }

    public Uri BaseUri => _base;

    public static Uri ValidateBase(Uri baseUri)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (!baseUri.IsAbsoluteUri || baseUri.UserInfo.Length > 0 ||
            baseUri.Query.Length > 0 || baseUri.Fragment.Length > 0)
            throw new InstallerException("다운로드 주소가 올바르지 않습니다.", ExitCode.BadArguments);
        var loopback = baseUri.IsLoopback &&
                       (baseUri.Host == "127.0.0.1" ||
                        baseUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                        baseUri.Host == "[::1]");
        // https 만 허용하고, 로컬 시험용 루프백 주소만 http 를 허용한다.
        if (baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.Scheme == Uri.UriSchemeHttp && loopback))
            throw new InstallerException("다운로드 주소는 https:// 만 허용합니다(로컬 시험용 127.0.0.1 http 제외).",
                ExitCode.BadArguments);
        var s = baseUri.AbsoluteUri;
        return new Uri(s.EndsWith('/') ? s : s + "/");
    }

    /// <summary>작은 문서(목록)를 크기 상한을 두고 메모리로 받는다.</summary>
    public async Task<byte[]> GetSmallAsync(string name, long maxBytes, CancellationToken ct)
    {
        var url = new Uri(_base, Uri.EscapeDataString(name));
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InstallerException($"다운로드 목록을 받지 못했습니다 (HTTP {(int)response.StatusCode}).", ExitCode.DownloadFailed);
            var length = response.Content.Headers.ContentLength;
            // A missing or zero Content-Length skips this early check, and the loop below still
            // caps the bytes actually read.
            if (length is > 0 and var declared && declared > maxBytes)
                throw new InstallerException("다운로드 목록이 너무 큽니다.", ExitCode.ManifestTooLarge);
            using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[80 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Checked after each write, so at most one chunk beyond maxBytes is buffered
                // before failing.
                if (buffer.Length > maxBytes)
                    throw new InstallerException("다운로드 목록이 너무 큽니다.", ExitCode.ManifestTooLarge);
            }
            return buffer.ToArray();
        }
        catch (HttpRequestException ex)
        {
            throw new InstallerException("서버에 연결하지 못했습니다: " + ex.Message, ExitCode.DownloadFailed, ex);
        }
    }

    /// <summary>
    /// 파일을 받아 이어받기 후 크기와 SHA256 을 검증한다. 일시 장애는 제한된 횟수만 재시도한다.
    /// 기존 <paramref name="destination"/> 이 올바르면 다시 받지 않는다.
    /// </summary>
    public async Task DownloadVerifiedAsync(string name, string destination, long expectedSize,
        string expectedSha256, Action<long>? progress, CancellationToken ct)
    {
        var url = new Uri(_base, Uri.EscapeDataString(name));
        if (File.Exists(destination) && new FileInfo(destination).Length == expectedSize)
        {
            // 크기와 SHA256 이 맞는 기존 파일은 한 번만 검사하고 쓴다.
            if (string.Equals(FileSha256(destination), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(expectedSize);
                return;
            }
            // 크기만 맞고 내용이 다른 기존 파일은 지우고 처음부터 다시 받는다.
            File.Delete(destination);
        }
        // Null after the loop means an attempt finished, because it is cleared on success.
        Exception? last = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DownloadOnceAsync(url, destination, expectedSize, progress, ct).ConfigureAwait(false);
                last = null;
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException
                                       || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // Reached for network, I/O and timeout failures and for cancellations not caused
                // by ct, which is how the idle timeout arrives; other exceptions, including caller
                // cancellation, leave the loop at once.
                last = ex;
                // Waits 2, 4, 6, 8 then 10 seconds, so the 30-second cap is not reached within
                // five attempts.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt)), ct).ConfigureAwait(false);
            }
        }
        if (last is not null)
            throw new InstallerException($"{name} 다운로드를 {MaxAttempts}번 시도했지만 실패했습니다: {last.Message}",
                ExitCode.DownloadFailed, last);

        // 디스크에 남은 파일의 크기와 SHA256 을 목록과 대조한다.
        var size = new FileInfo(destination).Length;
        // Needed even after success, because DownloadOnceAsync returns early on a full-length file
        // without hashing it.
        if (size != expectedSize)
            throw new IntegrityException($"{name} 크기가 목록과 다릅니다 ({size} / {expectedSize}).");
        if (!string.Equals(FileSha256(destination), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new IntegrityException(name + " 의 SHA256 이 목록과 다릅니다. 손상되었거나 변조된 파일이므로 설치를 중단합니다.");
    }

    private static string FileSha256(string path) => PayloadManifest.Sha256File(path);

    private async Task DownloadOnceAsync(Uri uri, string destination, long expectedSize,
        Action<long>? progress, CancellationToken ct)
    {
        var have = File.Exists(destination) ? new FileInfo(destination).Length : 0;
        // A file longer than expected cannot be a prefix of it, so resuming starts over.
        if (have > expectedSize)
        {
            File.Delete(destination);
            have = 0;
        }
        if (have == expectedSize)
        {
            progress?.Invoke(have);
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // With 4000 of 10000 bytes on disk, this asks for bytes=4000- only.
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);

        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(IdleTimeout);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false);

        FileMode mode;
        // Appends only if the server honours the range from exactly have. A 200 resends the whole
        // body, so the file is recreated and counting restarts, and any other status becomes an
        // HttpRequestException that the retry loop treats as transient.
        if (have > 0 && response.StatusCode == HttpStatusCode.PartialContent &&
            response.Content.Headers.ContentRange?.From == have)
            mode = FileMode.Append;
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            mode = FileMode.Create;
            have = 0;
        }
        else
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}");

        using var input = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
        using var output = new FileStream(destination, mode, FileAccess.Write, FileShare.None, 1024 * 1024);
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            idle.CancelAfter(IdleTimeout);
            var read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
            if (read == 0) break;
            // Rejected before writing, so the file never grows past expectedSize.
            if (have + read > expectedSize)
                throw new IntegrityException("서버가 목록보다 큰 파일을 보냈습니다. 설치를 중단합니다.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            have += read;
            progress?.Invoke(have);
        }
        // A short stream throws IOException, so the next attempt resumes from the bytes already
        // written.
        if (have != expectedSize)
            throw new IOException($"연결이 중간에 끊겼습니다 ({have}/{expectedSize} 바이트).");
    }

    public void Dispose() => _http.Dispose();
}
