/*
 * Shared UTF-8 encoding that writes no byte-order mark, and the JSON settings of the installer's
 * own files (camelCase names, indented).
 */
using System.Text;
using System.Text.Json;

namespace TalneTix.Installer;

internal static class TextHelpers
{
    public static readonly UTF8Encoding Utf8NoBom = new(false);

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
