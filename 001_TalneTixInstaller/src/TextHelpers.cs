/*
 * Shared UTF-8 encoding that writes no byte-order mark.
 */
using System.Text;

namespace TalneTix.Installer;

internal static class TextHelpers
{
    public static readonly UTF8Encoding Utf8NoBom = new(false);
}
