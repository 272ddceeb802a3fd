/*
 * The payload's manifest.json (format in README.md): chunks to download, each a zip whose entries
 * land under the chunk's Target folder, and every file they hold with its size and SHA-256. The
 * manifest is trusted only when the SHA-256 of its raw bytes equals the pinned value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalneTix.Installer;

public sealed class ManifestChunk
{
    /// <summary>다운로드 주소 아래의 파일 이름.</summary>
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>압축을 풀 최상위 폴더(<see cref="PayloadManifest.Targets"/> 중 하나).</summary>
    public string Target { get; set; } = "";
}

public sealed class ManifestFile
{
    /// <summary>Target 폴더 기준 상대 경로('/' 구분).</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>이 파일이 들어 있는 조각의 이름.</summary>
    public string Chunk { get; set; } = "";
    public string Target { get; set; } = "";
}

public sealed class PayloadManifest
{
    /// <summary>설치기가 설치 폴더에 두는 최상위 폴더.</summary>
    public static readonly IReadOnlyList<string> Targets = new[] { "client", "launcher" };

    public List<ManifestChunk> Chunks { get; set; } = new();
    public List<ManifestFile> Files { get; set; } = new();
    /// <summary>launcher 폴더 기준 런처 실행 파일.</summary>
    public string LauncherExecutable { get; set; } = "";
    /// <summary>client 폴더 기준 바로가기 아이콘. 없으면 런처 아이콘을 쓴다.</summary>
    public string? ClientIcon { get; set; }

    public long TotalFileBytes => Files.Sum(f => f.Size);

    /// <summary>고정된 해시와 같은 목록만 받아들인다. 고정값이 비어 있으면 어떤 목록도 믿지 않는다.</summary>
    public static PayloadManifest ParsePinned(byte[] raw, string pinnedSha256)
    {
        if (string.IsNullOrWhiteSpace(pinnedSha256) ||
            !string.Equals(Sha256Hex(raw), pinnedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new IntegrityException("다운로드 목록의 SHA256 이 설치기에 고정된 값과 다릅니다. 설치를 중단합니다.");

        PayloadManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<PayloadManifest>(raw, TextHelpers.Json); }
        catch (JsonException ex) { throw new IntegrityException("다운로드 목록 형식이 올바르지 않습니다: " + ex.Message); }

        // Every chunk must be a plain file name unpacking into a committed target, and every file
        // must belong to a listed chunk with the same target; otherwise files could be staged and
        // then never committed.
        if (manifest == null || manifest.LauncherExecutable.Length == 0 ||
            manifest.Chunks.Any(c => c.Name.Length == 0 || c.Name != Path.GetFileName(c.Name) || c.Name is "." or ".." ||
                                     !Targets.Contains(c.Target)) ||
            manifest.Files.Any(f => !manifest.Chunks.Any(c => string.Equals(c.Name, f.Chunk, StringComparison.OrdinalIgnoreCase) && c.Target == f.Target)))
            throw new IntegrityException("다운로드 목록 형식이 올바르지 않습니다.");
        return manifest;
    }

    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(data));
    }

    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        return Convert.ToHexStringLower(sha.ComputeHash(stream));
    }
}
