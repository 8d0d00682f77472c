/*
 * Converts text to ASCII bytes. Null input throws ArgumentNullException, and any character above
 * 127 throws ArgumentException naming parameterName, so nothing is silently replaced.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace ScannerSDK.Internal;

internal static class AsciiEncoding
{
    internal static byte[] GetBytes(
        string value,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);

        if (value.Any(character => character > 127))
        {
            throw new ArgumentException(
                "Text must contain only ASCII characters.",
                parameterName);
        }

        return Encoding.ASCII.GetBytes(value);
    }
}
