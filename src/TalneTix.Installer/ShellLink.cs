/*
 * Writes and reads Windows shortcut (.lnk) files in managed code, following the Shell Link binary
 * file format: a 76-byte header, a LinkInfo block holding the target as a local base path, the
 * string data (name, working folder, arguments, icon) in UTF-16 and a terminal block. No COM is
 * used, so the same code runs on Windows, under Mono and on .NET.
 */
using System.Text;

namespace TalneTix.Installer;

/// <summary>바로가기(.lnk) 파일을 직접 쓰고 읽는다.</summary>
public sealed class ShellLink
{
    private const int HeaderSize = 0x4C;
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

    // LinkFlags
    private const int HasLinkTargetIdList = 0x01, HasLinkInfo = 0x02, HasName = 0x04,
        HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

    private ShellLink(string? target) => Target = target;

    /// <summary>바로가기가 가리키는 파일의 전체 경로. LinkInfo 가 없으면 null.</summary>
    public string? Target { get; }

    public static void Create(string linkPath, string target, string? arguments, string? workingDir, string? description, string? icon)
    {
        var flags = HasLinkInfo | IsUnicode;
        if (!string.IsNullOrEmpty(description)) flags |= HasName;
        if (!string.IsNullOrEmpty(workingDir)) flags |= HasWorkingDir;
        if (!string.IsNullOrEmpty(arguments)) flags |= HasArguments;
        if (!string.IsNullOrEmpty(icon)) flags |= HasIconLocation;

        using var buffer = new MemoryStream();
        using (var w = new BinaryWriter(buffer, Encoding.Unicode, true))
        {
            w.Write(HeaderSize);
            w.Write(LinkClsid.ToByteArray());
            w.Write(flags);
            w.Write(0x20); // FILE_ATTRIBUTE_ARCHIVE
            w.Write(new byte[8 * 3 + 4 + 4]); // times, file size, icon index
            w.Write(1); // SW_SHOWNORMAL
            w.Write(new byte[2 + 2 + 4 + 4]); // hot key, reserved

            // LinkInfo: header (0x24, with Unicode offsets), VolumeID with an empty label, then the
            // base path in the ANSI and Unicode forms and empty suffixes.
            var ansi = Encoding.ASCII.GetBytes(target + "\0");
            var unicode = Encoding.Unicode.GetBytes(target + "\0");
            const int volumeIdSize = 0x11, volumeOffset = 0x24, baseOffset = volumeOffset + volumeIdSize;
            var suffixOffset = baseOffset + ansi.Length;
            var baseUnicodeOffset = suffixOffset + 1;
            var suffixUnicodeOffset = baseUnicodeOffset + unicode.Length;
            var size = suffixUnicodeOffset + 2;
            foreach (var value in new[] { size, 0x24, 0x01, volumeOffset, baseOffset, 0, suffixOffset, baseUnicodeOffset, suffixUnicodeOffset })
                w.Write(value);
            w.Write(volumeIdSize);
            w.Write(3); // DRIVE_FIXED
            w.Write(0);
            w.Write(0x10);
            w.Write((byte)0);
            w.Write(ansi);
            w.Write((byte)0);
            w.Write(unicode);
            w.Write((short)0);

            foreach (var (flag, text) in new[] { (HasName, description), (HasWorkingDir, workingDir), (HasArguments, arguments), (HasIconLocation, icon) })
            {
                if ((flags & flag) == 0) continue;
                w.Write((ushort)text!.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
            }
            w.Write(0); // TerminalBlock
        }
        File.WriteAllBytes(linkPath, buffer.ToArray());
    }

    /// <summary>형식이 맞지 않으면 IOException 을 던진다.</summary>
    public static ShellLink Read(string linkPath)
    {
        var bytes = File.ReadAllBytes(linkPath);
        using var r = new BinaryReader(new MemoryStream(bytes));
        if (bytes.Length < HeaderSize || r.ReadInt32() != HeaderSize || new Guid(r.ReadBytes(16)) != LinkClsid)
            throw new IOException("바로가기 형식이 아닙니다: " + linkPath);
        var flags = r.ReadInt32();
        r.BaseStream.Position = HeaderSize;
        if ((flags & HasLinkTargetIdList) != 0)
            r.BaseStream.Position += r.ReadUInt16();
        if ((flags & HasLinkInfo) == 0)
            return new ShellLink(null);

        var start = (int)r.BaseStream.Position;
        var size = r.ReadInt32();
        var headerSize = r.ReadInt32();
        var infoFlags = r.ReadInt32();
        r.ReadInt32();
        var baseOffset = r.ReadInt32();
        if (size < headerSize || start + size > bytes.Length || (infoFlags & 0x01) == 0)
            return new ShellLink(null);
        if (headerSize >= 0x24)
        {
            r.BaseStream.Position = start + 0x1C;
            var unicodeOffset = r.ReadInt32();
            if (unicodeOffset > 0)
                return new ShellLink(ReadTerminated(bytes, start + unicodeOffset, start + size, 2, Encoding.Unicode));
        }
        return new ShellLink(ReadTerminated(bytes, start + baseOffset, start + size, 1, Encoding.Default));
    }

    private static string ReadTerminated(byte[] bytes, int from, int limit, int width, Encoding encoding)
    {
        for (var i = from; from >= 0 && i + width <= limit; i += width)
            if (bytes[i] == 0 && bytes[i + width - 1] == 0)
                return encoding.GetString(bytes, from, i - from);
        throw new IOException("바로가기 경로가 끝나지 않았습니다.");
    }
}
