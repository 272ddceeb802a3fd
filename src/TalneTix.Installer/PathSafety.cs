namespace TalneTix.Installer;

/// <summary>설치 폴더 밖으로 벗어나거나 링크를 따라가는 경로</summary>
public sealed class UnsafePathException : InstallerException
{
    public UnsafePathException(string message) : base(message, 5) { }
}

/// <summary>
/// Path rules for everything the installer writes or deletes: relative names from the payload
/// must stay below their folder, and no junction or symbolic link may lie on the way there.
/// </summary>
public static class PathSafety
{
    /// <summary>폴더(또는 파일) 자체가 재파싱점(정션·링크)이면 거부한다.</summary>
    public static void EnsureNotReparse(string path)
    {
        var info = new FileInfo(path);
        if (info.Exists || Directory.Exists(path))
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnsafePathException("링크(재파싱점)인 폴더는 사용할 수 없습니다: " + path);
    }

    /// <summary>
    /// Accepts only plain relative names with '/' separators: no root, drive letter, backslash,
    /// empty, "." or ".." segment. A folder entry ends with one '/'.
    /// </summary>
    public static void ValidateRelative(string rel, bool isDir)
    {
        var body = isDir && rel.EndsWith('/') ? rel.Substring(0, rel.Length - 1) : rel;
        if (body.Length == 0 || body.StartsWith('/') || body.Contains('\\') || body.Contains(':') || Path.IsPathRooted(body)
            || body.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new UnsafePathException("허용되지 않는 경로입니다: " + rel);
    }

    /// <summary>root 아래의 전체 경로를 돌려준다. 결과가 root 밖이면 거부한다.</summary>
    public static string Resolve(string root, string rel)
    {
        var full = Path.GetFullPath(Path.Combine(root, rel));
        if (!IsInside(root, full))
            throw new UnsafePathException("설치 폴더 밖을 가리키는 경로입니다: " + rel);
        return full;
    }

    /// <summary>root 와 path 사이(둘 다 제외)에 이미 있는 폴더 중 재파싱점이 있으면 거부한다.</summary>
    public static void EnsureNoReparseBetween(string root, string path)
    {
        if (!IsInside(root, path))
            throw new UnsafePathException("설치 폴더 밖을 가리키는 경로입니다: " + path);
        var top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        for (var dir = Path.GetDirectoryName(Path.GetFullPath(path));
             dir != null && !string.Equals(dir, top, StringComparison.OrdinalIgnoreCase);
             dir = Path.GetDirectoryName(dir))
            EnsureNotReparse(dir);
    }

    /// <summary>path 가 root 의 하위 항목인지(root 자신은 아님), 대소문자 없이 비교한다.</summary>
    public static bool IsInside(string root, string path)
    {
        var top = Path.GetFullPath(root);
        if (!top.EndsWith(Path.DirectorySeparatorChar))
            top += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.Length > top.Length && full.StartsWith(top, StringComparison.OrdinalIgnoreCase);
    }
}
