using System.IO.Compression;
using System.Security.Cryptography;

namespace TalneTix.Installer;

public static class ChunkExtractor
{
    public static int Extract(string zipPath, string targetRoot, IReadOnlyDictionary<string, ManifestFile> expected,
        Action<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(targetRoot);
        PathSafety.EnsureNotReparse(targetRoot);
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long done = 0;

        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var rel = entry.FullName;
            var isDir = rel.EndsWith('/');
            PathSafety.ValidateRelative(rel, isDir);

            // 링크 항목은 풀지 않고 거부한다.
            var fileType = (entry.ExternalAttributes >> 16) & 0xF000;
            if (fileType == 0xA000)
                throw new UnsafePathException("링크 항목을 거부했습니다: " + rel);

            var dest = PathSafety.Resolve(targetRoot, rel);
            if (isDir)
            {
                if (entry.Length != 0) throw new UnsafePathException("잘못된 폴더 항목: " + rel);
                // Directory.CreateDirectory 는 이미 있는 재파싱점을 그대로 따라가므로 미리 검사한다.
                PathSafety.EnsureNoReparseBetween(targetRoot, Path.Combine(dest, "x"));
                Directory.CreateDirectory(dest);
                continue;
            }

            // 목록에 없거나 경로가 목록과 다른 파일은 풀지 않는다.
            if (!expected.TryGetValue(rel, out var meta) ||
                !string.Equals(meta.Path, rel, StringComparison.Ordinal))
                throw new IntegrityException("목록에 없는 파일이 묶음에 들어 있습니다: " + rel);
            if (!written.Add(rel))
                throw new IntegrityException("묶음 안에 같은 파일이 두 번 있습니다: " + rel);
            if (entry.Length != meta.Size)
                throw new IntegrityException("파일 크기가 목록과 다릅니다: " + rel);

            PathSafety.EnsureNoReparseBetween(targetRoot, dest);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (File.Exists(dest)) throw new IntegrityException("이미 있는 파일을 덮어쓰려는 항목을 거부했습니다: " + rel);

            // 복사하면서 같은 바이트에 대한 SHA256 을 함께 계산한다(다시 읽지 않음).
            string actualHash;
            using (var input = entry.Open())
            using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                actualHash = HashExtensions.HashAndCopy(input, output, meta.Size);
            }
            if (!string.Equals(actualHash, meta.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IntegrityException("파일 SHA256 이 목록과 다릅니다: " + rel);
            File.SetLastWriteTimeUtc(dest, entry.LastWriteTime.UtcDateTime);

            done += meta.Size;
            progress?.Invoke(done);
        }

        var missing = expected.Keys.Where(k => !written.Contains(k)).Take(5).ToList();
        if (missing.Count > 0)
            throw new IntegrityException("묶음에 목록의 파일이 빠져 있습니다: " + string.Join(", ", missing));
        return written.Count;
    }
}
